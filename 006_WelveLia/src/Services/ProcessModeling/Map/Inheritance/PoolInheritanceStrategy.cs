/*
 * Resolves a property by climbing a node's group ancestry and taking it from the nearest enclosing
 * road node that has no referenced map and a non-empty value for the same property template.
 * Resolve returns null when the node is a road with its own value, has no group, or no ancestor
 * qualifies. BuildParentChain supplies ancestors nearest first, and BuildResult packages the
 * match.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

using WelveLia.Domain.ProcessModeling.Enums;

internal static class PoolInheritanceStrategy
{
    public static InheritanceResult? Resolve(InheritanceInput input)
    {
        var currentNode = input.CurrentNode;
        var isRoad = NodeTypeHelper.IsRoad(currentNode.Type);

        // A road with its own value keeps it, while non-road nodes go on to inherit even when they
        // have a direct value.
        if (isRoad && !NodeTypeHelper.IsPropertyEmpty(input.DirectProperty))
            return null;

        if (currentNode?.GroupId == null)
            return null;

        var parentChain = BuildParentChain(currentNode, input.AllNodes);

        foreach (var parent in parentChain)
        {
            if (NodeTypeHelper.IsRoad(parent.Type))
            {
                var parentMapId = parent.ReferencedMapId;
                // Road parents that reference another map are skipped and the walk moves on to the
                // next ancestor.
                if (!parentMapId.HasValue)
                {
                    if (input.NodeProperties.TryGetValue(parent.Id, out var parentProps))
                    {
                        var parentProp = parentProps.FirstOrDefault(p =>
                            p.PropertyTemplateId == input.PropertyTemplateId);

                        if (!NodeTypeHelper.IsPropertyEmpty(parentProp))
                        {
                            // allowToEdit is the current node's road flag, so the result is
                            // editable only when the inheriting node is a road.
                            return BuildResult(parentProp!, parent.Id, InheritanceSourceType.Pool, isRoad);
                        }
                    }
                }
            }
        }

        return null;
    }

    private static InheritanceResult BuildResult(
        NodePropertyState parentProp,
        Guid sourceNodeId,
        InheritanceSourceType sourceType,
        bool allowToEdit)
    {
        return new InheritanceResult
        {
            Value = parentProp.Value,
            CatalogRowValues = parentProp.CatalogRowValues,
            OrgStructValues = parentProp.OrgStructValues,
            FileEntities = parentProp.FileEntities,
            SourceNodeId = sourceNodeId,
            SourceType = sourceType,
            AllowToEdit = allowToEdit
        };
    }

    private static LinkedList<InheritanceDtos.MapNodeDto> BuildParentChain(
        InheritanceDtos.MapNodeDto startNode,
        IReadOnlyList<InheritanceDtos.MapNodeDto> allNodes)
    {
        var chain = new LinkedList<InheritanceDtos.MapNodeDto>();
        // visited stops the walk if group ids loop back, and a group id with no matching node ends
        // the chain early.
        var visited = new HashSet<Guid>();
        var currentGroupId = startNode.GroupId;

        while (currentGroupId != null && visited.Add(currentGroupId.Value))
        {
            var groupNode = allNodes.FirstOrDefault(n => n.Id == currentGroupId.Value);
            if (groupNode == null)
                break;

            chain.AddLast(groupNode);
            currentGroupId = groupNode.GroupId;
        }

        return chain;
    }
}
