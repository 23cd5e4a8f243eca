/*
 * Drops edges that the notation rules forbid for the BPMN element type at either end. Each edge's
 * type is mapped to a ConnectionType, then checked first against the source element's
 * AllowedSourceTypes and then against the target's AllowedTargetTypes. Marked edges are removed
 * through the context only after the scan, and their count is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Shared.Constants;
using EdgeType = WelveLia.Infrastructure.Ai.Models.Layout.EdgeType;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Удаляет связи, противоречащие правилам BPMN нотации.
/// Например: objects, startEvents, dataObjects не должны иметь incoming SequenceFlow.
/// </summary>
public sealed class RemoveInvalidConnectionsRule : IBpmnNormalizationRule
{
    public string Name => "Удаление невалидных связей по правилам нотации (BPMN)";

    /// <summary>
    /// Keyed by the BpmnElementType string; an element type with no entry, or with a null list,
    /// puts no limit on its edges.
    /// </summary>
    private static readonly Dictionary<string, NodeConnectionRule> ConnectionRules =
        NotationRules.GetConnectionRules();

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        var edgesToRemove = new List<LayoutEdge>();

        foreach (var edge in context.Graph.Edges.ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Edges that touch a dummy node are kept without any check.
            if (edge.Source.IsDummy || edge.Target.IsDummy) continue;

            var sourceType = edge.Source.BpmnElementType;
            var targetType = edge.Target.BpmnElementType;

            var edgeConnectionType = MapEdgeTypeToConnectionType(edge.Type);

            // Проверяем, разрешено ли исходящее соединение источником
            if (ConnectionRules.TryGetValue(sourceType, out var sourceRule) &&
                sourceRule.AllowedSourceTypes != null &&
                !sourceRule.AllowedSourceTypes.Any(ct => ct.Type == edgeConnectionType))
            {
                // The continue keeps an edge from being listed twice when both its source and its
                // target reject it.
                edgesToRemove.Add(edge);
                continue;
            }

            // Проверяем, разрешено ли входящее соединение целью
            if (ConnectionRules.TryGetValue(targetType, out var targetRule) &&
                targetRule.AllowedTargetTypes != null &&
                !targetRule.AllowedTargetTypes.Any(ct => ct.Type == edgeConnectionType))
            {
                edgesToRemove.Add(edge);
                continue;
            }
        }

        // Because removal waits until every edge is checked, each check sees the graph as it was
        // when the rule started.
        foreach (var edge in edgesToRemove)
        {
            context.RemoveEdge(edge);
        }

        if (edgesToRemove.Count > 0)
        {
            context.Log($"Удалено {edgesToRemove.Count} невалидных связей по правилам нотации");
        }
    }

    /// <summary>
    /// SequenceFlow and any unlisted edge type both map to Default, so a DataFlow edge is matched
    /// only against DataStoreReference entries.
    /// </summary>
    private static ConnectionType MapEdgeTypeToConnectionType(EdgeType edgeType) => edgeType switch
    {
        EdgeType.SequenceFlow => ConnectionType.Default,
        EdgeType.MessageFlow => ConnectionType.MessageFlow,
        EdgeType.Association => ConnectionType.Association,
        EdgeType.DataFlow => ConnectionType.DataStoreReference,
        _ => ConnectionType.Default
    };
}
