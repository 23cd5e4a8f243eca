/*
 * Tree root tagged with an AccessRuleResourceType, holding ModuleResourceHierarchySubDto groups
 * that carry the MapTreeNode resources.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ModuleResourceHierarchyViewModel(
    int DisplayOrder,
    string Title,
    AccessRuleResourceType Type,
    IReadOnlyCollection<ModuleResourceHierarchySubDto> SubResources);
