namespace WelveLia.TaskMining.Read;

/// <summary>
/// User-selected task-mining scope: a <b>date range</b> plus optional <b>categorical filters</b>
/// (department/group, employee). Applied to analytics (the Process-Mining metrics via the Engine
/// types, the activity frequency ranking) — read-path only, persistence unaffected. The single carrier
/// bound by two transports for identical semantics: the REST<c>GET /api/tasks/*</c> query string
/// (request-DTO binding to a filter) and the desktop Blazor analytics screen (fields). An all-null
/// filter means no constraint (whole dataset).
/// </summary>
/// <remarks>A record with <b>read-only owning</b> properties — consistent with the module's immutable
/// DTOs (<c>AnalyticsResult</c>/<c>ProcessGraph</c> are records). <see cref="Read.TaskAnalyticsService"/>
/// take it as a parameter; phone additionally persists the range as client state.</remarks>
/// <param name="From">Inclusive lower bound on activity date; <c>null</c> = unbounded.</param>
/// <param name="To">Inclusive upper bound on activity date; <c>null</c> = unbounded.</param>
/// <param name="Departments">Selected groups (department/group names); empty = all (no department
/// constraint). Exact match against <c>ProcessMining.DimEmployee.DepartmentName</c>.</param>
/// <param name="Employees">Selected employee ids; empty = all. Exact match against <c>Task.EmployeeId</c>.</param>
/// <param name="Complexity">Selected complexity bands; empty = all (no complexity constraint).
/// Matches the session's activities-count band (Low &lt;<see cref="QualityMetrics.LowComplexityMaxActivities"/>,
/// Medium=10–<see cref="QualityMetrics.MediumComplexityMaxActivities"/>, High &gt;15) —
/// <see cref="Infrastructure.TaskAggregator"/> (full) and <c>TaskCubeReader</c>'s complexity predicate
/// (summary) are byte-parallel.</param>
public sealed record AnalyticsFilter(
    DateOnly? From,
    DateOnly? To,
    IReadOnlyList<string> Departments,
    IReadOnlyList<int> Employees,
    IReadOnlyList<ComplexityBand> Complexity)
{
    /// <summary>No constraint — the unfiltered dataset (all dates, all employees/departments/complexity bands).</summary>
    public static AnalyticsFilter Empty { get; } = new(null, null, Array.Empty<string>(), Array.Empty<int>(), Array.Empty<ComplexityBand>());
}
