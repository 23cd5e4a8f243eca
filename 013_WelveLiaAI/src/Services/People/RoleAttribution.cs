namespace WelveLia.AI.Services.People;

using WelveLia.Application.Identity.Models;

// Frozen role assignment of an activity to (employee, position, department),
// with the attribution method used. Pure data.
public sealed record RoleAttribution(
    string     EmployeeRowId,
    string     Activity,
    string     Position,
    string     Department,
    float      Confidence,
    RoleMethod Method,
    IReadOnlyList<EmployeeAssignment> Candidates);

/// <summary>
/// Tuning thresholds for attribution; SourceSystemToDepartment defaults to null, meaning no
/// source-system mapping is supplied.
/// </summary>
public sealed record RoleAttributionOptions(
    double AffinityMarginThreshold = 0.2,
    int    ColdStartMinExamples    = 5,
    double AffinitySmoothing       = 5.0,
    IReadOnlyDictionary<string, string>? SourceSystemToDepartment = null)
{
    /// <summary>
    /// Shared instance holding every default; derive variants with a with-expression, which leaves
    /// this one unchanged.
    /// </summary>
    public static RoleAttributionOptions Default { get; } = new();
}
