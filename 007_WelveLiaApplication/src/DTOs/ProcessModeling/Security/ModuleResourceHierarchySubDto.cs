/*
 * Sub-level of ModuleResourceHierarchyViewModel: a titled, positioned group with a SpecificKey and
 * its MapTreeNode resources.
 */
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ModuleResourceHierarchySubDto(
    int DisplayOrder,
    string Title,
    string SpecificKey,
    IReadOnlyCollection<MapTreeNode> Resources);
