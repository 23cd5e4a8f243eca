/*
 * Immutable records for allocation data: a child row with an optional employee, a SELECT clause
 * with an optional CTE, and a hierarchy key paired with its LTree path.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

internal sealed record ChildrenDataRow
{
    public int Idx { get; init; }
    public string OrgStructureId { get; init; } = string.Empty;
    public string PositionId { get; init; } = string.Empty;
    public string? EmployeeId { get; init; }
}

/// <summary>
/// CteName and CteBody are both null when built through NoCte.
/// </summary>
internal sealed record EmployeeQueryPart(string? CteName, string? CteBody, string SelectClause)
{
    /// <summary>Plain SELECT with no CTE to inject.</summary>
    public static EmployeeQueryPart NoCte(string sql) => new(null, null, sql);
}

internal sealed record AllocationKeyWithPath(OrgStructureHierarchyKeyDto Value, LTree Path);
