using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Application.Commands.Map;
using Commands = WelveLia.Application.Commands;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Pre-processes a batch of map commands:
///  1. Filters out cascade RemoveConnector commands when the connector's node is
///     also being removed in the same batch (duplicate cascade removal fix).
///  2. Reorders by priority: AddNode → AddCallout/AddConnector → ChangeNodeType
///     → Remove* (ensures adds execute before nodes get removed).
/// </summary>
public static class BatchCommandPreprocessor
{
    /// <summary>
    /// Returns a new prioritized, filtered list of commands.
    /// </summary>
    /// <param name="commands">Original command list from the batch.</param>
    /// <param name="findConnectorNodes">
    ///   Delegate that returns (SrcNodeId, DstNodeId) for a ConnectorId,
    ///   or null if not found in the current map model.
    /// </param>
    public static List<BaseMapCommand> Process(
        List<BaseMapCommand> commands,
        Func<Guid, (Guid SrcNodeId, Guid DstNodeId)?> findConnectorNodes)
    {
        // Only bother if there are multiple commands
        if (commands.Count <= 1)
            return commands;

        // ---- Step 1: Filter cascade RemoveConnector commands ----
        var removingNodeIds = commands
            .OfType<Application.Commands.Map.Nodes.RemoveNodeMapCommand>()
            .Select(c => c.NodeId)
            .ToHashSet();

        // Holds either a filtered copy or the caller's own list; the sort below copies it either
        // way, so the caller's list is never reordered.
        List<BaseMapCommand> filtered;
        // With no node removals nothing can be a cascade, so the lookup delegate is not called at
        // all.
        if (removingNodeIds.Count > 0)
        {
            filtered = commands.Where(cmd =>
            {
                if (cmd is Application.Commands.Map.Connectors.RemoveConnectorMapCommand rc)
                {
                    // A connector the lookup cannot resolve returns null and its removal is kept.
                    var nodes = findConnectorNodes(rc.ConnectorId);
                    // One endpoint among the removed nodes is enough to drop the removal.
                    if (nodes.HasValue &&
                        (removingNodeIds.Contains(nodes.Value.SrcNodeId) ||
                         removingNodeIds.Contains(nodes.Value.DstNodeId)))
                    {
                        return false; // cascade — removed together with its node
                    }
                }
                return true;
            }).ToList();
        }
        else
        {
            filtered = commands;
        }

        // ---- Step 2: Sort by priority (stable) ----
        return filtered
            .OrderBy(GetPriority)
            .ToList();
    }

    /// <summary>Priority: 0=AddNode 1=AddCallout 2=AddConnector 3=NestedMap/Unlink 4=ChangeNodeType 5=Other 6=RemoveCallout 7=RemoveConnector 8=RemoveNode</summary>
    private static int GetPriority(BaseMapCommand command) => command switch
    {
        Application.Commands.Map.Nodes.AddNodeMapCommand => 0,
        Application.Commands.Map.Calloout.AddCalloutMapCommand => 1,
        Application.Commands.Map.Connectors.AddConnectorMapCommand => 2,
        Application.Commands.Map.NestedMap.UnlinkNestedMapCommand => 3,
        Application.Commands.Map.ReferencedMap.UnreferencedMapCommand => 3,
        Application.Commands.Map.Nodes.ChangeNodeTypeMapCommand => 4,
        Application.Commands.Map.Calloout.RemoveCalloutMapCommand => 6,
        Application.Commands.Map.Connectors.RemoveConnectorMapCommand => 7,
        Application.Commands.Map.Nodes.RemoveNodeMapCommand => 8,
        _ => 5  // Other commands (SetMapName, UpdateNode, etc.) stay in original order
    };
}
