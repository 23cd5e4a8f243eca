/*
 * Allocation summary records: a search request listing org structure keys with optional map ids,
 * and per-item FTE and load results grouped under each requested parent key.
 */
namespace WelveLia.ViewModels.Allocation;

public record AllocationSummaryByParentDto(
    OrgStructureRequestKeyDto RequestedParentKey,
    IReadOnlyCollection<AllocationSummaryDto> Items);

public record AllocationSummaryDto(
    OrgStructureHierarchyKeyDto Key,
    decimal? AllocatedFte,
    decimal AvailableFte,
    int? LoadPercent,
    int? NumberOfAllocations,
    bool IsAccessDenied = false);

public record AllocationSummarySearchRequestDto(
    OrgStructureRequestKeyDto[] OrgStructureRequests,
    Guid[]? ProcessMapIds = null);
