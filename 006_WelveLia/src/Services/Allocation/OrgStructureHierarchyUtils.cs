/*
 * Declares immutable records for FTE totals keyed by org hierarchy, parent-child relations,
 * per-root employee lists, and flat row shapes whose strings default to empty, not null.
 */
using WelveLia.ViewModels.Allocation;
using System.Collections.Generic;

namespace WelveLia.Services.Allocation;

record OrgStructureAvailableFteByKey(OrgStructureHierarchyKeyDto Key, decimal Fte);

/// <summary>
/// Derives from the available-FTE record, so it passes wherever that type is expected, adding an
/// allocation count and an access-denied flag.
/// </summary>
sealed record OrgStructureAllocatedFteByKey(
    OrgStructureHierarchyKeyDto Key,
    decimal Fte,
    int NumberOfAllocations,
    bool IsAccessDenied)
    : OrgStructureAvailableFteByKey(Key, Fte);

internal sealed record OrgRootEmployees(OrgStructureHierarchyKeyDto Keys, IReadOnlyCollection<EmployeeEntry> Employees);

sealed record EmployeeEntry(string Id, decimal Value);

sealed record OrgStructureRelation(OrgStructureRequestKeyDto Parent, OrgStructureHierarchyKeyDto[] Children);

internal sealed record EmployeeDataRow
{
    public int Idx { get; init; }
    public string EmployeeId { get; init; } = string.Empty;
    /// <summary>
    /// Kept as text here, unlike the decimal Value in EmployeeEntry.
    /// </summary>
    public string Value { get; init; } = string.Empty;
}

internal sealed record ExistenceRow
{
    public int Idx { get; init; }
}

internal sealed record OrgUnitIdRow
{
    public string Id { get; init; } = string.Empty;
}

internal sealed record OrgUnitParentChildRow
{
    public string ParentId { get; init; } = string.Empty;
    public string Id { get; init; } = string.Empty;
}
