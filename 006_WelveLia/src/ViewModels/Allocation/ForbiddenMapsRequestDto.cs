/*
 * Request pairing one org structure key with pending map bind and unbind lists.
 */
namespace WelveLia.ViewModels.Allocation;

public record ForbiddenMapsRequestDto(
    OrgStructureHierarchyKeyDto OrgStructureKey,
    AllocationBindMapDto[] PendingBinds,
    AllocationUnbindMapDto[] PendingUnbinds);
