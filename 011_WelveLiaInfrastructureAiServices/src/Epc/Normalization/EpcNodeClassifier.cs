/*
 * Maps a layout node to an EPC kind by comparing its BpmnElementType string without regard to
 * case. The node's Type is used only to split events into start, end and intermediate, and the
 * predicates group kinds for the normalization rules.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Classifies layout nodes into EPC semantic types.
/// </summary>
public static class EpcNodeClassifier
{
    public static EpcNodeKind Classify(LayoutNode node)
    {
        // A null element type becomes empty and falls through to Unknown, and lowercasing makes
        // "Event" or "EVENT" match too.
        var bpmnType = (node.BpmnElementType ?? string.Empty).ToLowerInvariant();

        if (bpmnType == "event".ToLowerInvariant())
        {
            // Any event type other than start or end is classed as intermediate.
            return node.Type switch
            {
                NodeType.StartEvent => EpcNodeKind.StartEvent,
                NodeType.EndEvent => EpcNodeKind.EndEvent,
                _ => EpcNodeKind.IntermediateEvent
            };
        }

        if (bpmnType == "activity".ToLowerInvariant())
        {
            return EpcNodeKind.Function;
        }

        if (bpmnType == "and".ToLowerInvariant())
        {
            return EpcNodeKind.AndGateway;
        }

        if (bpmnType == "or".ToLowerInvariant())
        {
            return EpcNodeKind.OrGateway;
        }

        if (bpmnType == "xor".ToLowerInvariant())
        {
            return EpcNodeKind.XorGateway;
        }

        if (bpmnType == "document".ToLowerInvariant())
        {
            return EpcNodeKind.DataObject;
        }

        if (bpmnType == "organizational_unit".ToLowerInvariant())
        {
            return EpcNodeKind.OrganizationalUnit;
        }

        return EpcNodeKind.Unknown;
    }

    /// <summary>
    /// Data objects, organizational units and Unknown match none of these predicates, so the rules
    /// skip them.
    /// </summary>
    public static bool IsEvent(EpcNodeKind kind) =>
        kind is EpcNodeKind.StartEvent or EpcNodeKind.IntermediateEvent or EpcNodeKind.EndEvent;

    public static bool IsFunction(EpcNodeKind kind) => kind is EpcNodeKind.Function;

    public static bool IsGateway(EpcNodeKind kind) =>
        kind is EpcNodeKind.AndGateway or EpcNodeKind.OrGateway or EpcNodeKind.XorGateway;
}
