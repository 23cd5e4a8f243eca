/*
 * Turns a generated map request into d3pm add-node and add-connector commands in two steps the
 * caller runs in order. Validate checks the request against the notation catalog and returns
 * errors, and Build assumes it got an error-free request. Build gives each node and connector a
 * fresh GUID and shifts root nodes beside the existing content through ComputeOffset. It emits
 * nodes ordered by nesting depth, so a group comes before its children. HasParentCycle and DepthOf
 * walk the same ParentId chain through the id lookup, and the cycle check has to pass first,
 * because DepthOf never ends on a cycle.
 */
namespace WelveLia.Services.AiAssistant.MapApply;

using Application.Commands.Map;
using Application.Commands.Map.Connectors;
using Application.Commands.Map.Nodes;

using Domain.ProcessModeling.Aggregates;

using Shared.Constants;
using Shared.Constants.NotationElements;
using Shared.Enums;

/// <summary>
/// Builds the canonical d3pm map commands for an AI-generated map and validates the request first.
/// Pure: only reads the static notation catalog, generates GUIDs for every element, and stamps all
/// commands with the action id / server timestamp received from the caller.
/// </summary>
internal static class AiMapCommandsBuilder
{
    /// <summary>
    /// Going over either limit rejects the whole request with a single TooManyElements error,
    /// before any per-element check runs.
    /// </summary>
    public const int MaxNodes = 500;
    public const int MaxConnectors = 1000;

    /// <summary>
    /// InsertGap is the horizontal space in map units between existing content and inserted roots,
    /// and GridStep is the rounding step for the computed offset.
    /// </summary>
    private const double InsertGap = 100;
    private const double GridStep = 10;

    /// <summary>
    /// These are used by Build whenever a connector leaves its source or target anchor unset.
    /// </summary>
    private static readonly ConnectorAnchor DefaultSourceAnchor = ConnectorAnchors.FromLegacyHandle("0");
    private static readonly ConnectorAnchor DefaultTargetAnchor = ConnectorAnchors.FromLegacyHandle("2");

    /// <summary>Structural validation; an empty list means the request may be applied.</summary>
    public static IReadOnlyList<AiMapValidationError> Validate(ApplyAiMapRequest request, string notation)
    {
        List<AiMapValidationError> errors = [];

        // Both early returns give exactly one error, so later checks never run on an empty or
        // oversized request.
        if (request.Nodes.Count == 0)
        {
            errors.Add(new AiMapValidationError(AiMapValidationErrorCode.EmptyMap));
            return errors;
        }

        if (request.Nodes.Count > MaxNodes || request.Connectors.Count > MaxConnectors)
        {
            errors.Add(new AiMapValidationError(AiMapValidationErrorCode.TooManyElements));
            return errors;
        }

        // The first node with a given id wins, each later copy is reported once, and parent and
        // endpoint lookups resolve to that first node.
        Dictionary<string, AiMapNodeInput> nodesById = new(StringComparer.Ordinal);
        foreach (var node in request.Nodes)
        {
            if (!nodesById.TryAdd(node.Id, node))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.DuplicateId, node.Id));
            }
        }

        // Matching is ordinal, so a type that differs from the catalog only in letter case counts
        // as unknown.
        var notationTypes = Notations.GetElements(notation).ToHashSet(StringComparer.Ordinal);
        foreach (var node in request.Nodes)
        {
            if (!notationTypes.Contains(node.Type))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.UnknownNodeType, node.Id, node.Type));
            }

            if (!HasValidGeometry(node))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.InvalidGeometry, node.Id));
            }

            // A parent must be another node in this same request, and its type must be in the
            // container list.
            if (node.ParentId != null)
            {
                if (!nodesById.TryGetValue(node.ParentId, out var parent))
                {
                    errors.Add(new AiMapValidationError(AiMapValidationErrorCode.UnknownParent, node.Id, node.ParentId));
                }
                else if (!NotationsElements.CanHaveInnerNodes.Contains(parent.Type))
                {
                    errors.Add(new AiMapValidationError(AiMapValidationErrorCode.ParentCannotContainNodes, node.Id, parent.Type));
                }
            }
        }

        // This check only runs when no earlier error was found. Every node whose chain reaches a
        // loop is reported, e.g. C->A->B->A flags A, B and C.
        if (errors.Count == 0)
        {
            errors.AddRange(request.Nodes.Where(node => HasParentCycle(node, nodesById))
                .Select(node => new AiMapValidationError(AiMapValidationErrorCode.ParentCycle, node.Id)));
        }

        // A notation absent from the connector catalog accepts only the plain (Default) connection.
        HashSet<ConnectionType> supportedConnections = Notations.Connectors.TryGetValue(notation, out var connectors)
            ? connectors.Select(connector => connector.type).ToHashSet()
            : [ConnectionType.Default];

        // Connector ids are checked for duplicates only among connectors, so a connector that
        // reuses a node id is not flagged.
        HashSet<string> connectorIds = new(StringComparer.Ordinal);
        foreach (var connector in request.Connectors)
        {
            if (!connectorIds.Add(connector.Id))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.DuplicateId, connector.Id));
            }

            if (!nodesById.ContainsKey(connector.SourceId))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.UnknownConnectorEndpoint, connector.Id, connector.SourceId));
            }

            if (!nodesById.ContainsKey(connector.TargetId))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.UnknownConnectorEndpoint, connector.Id, connector.TargetId));
            }

            if (connector.SourceId == connector.TargetId)
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.SelfLoop, connector.Id));
            }

            // A connector with no type always passes, and Build then writes the enum's default
            // value.
            if (connector.Type is { } type && !supportedConnections.Contains(type))
            {
                errors.Add(new AiMapValidationError(AiMapValidationErrorCode.UnsupportedConnectorType, connector.Id, type.ToString()));
            }
        }

        return errors;
    }

    /// <summary>
    /// Translates a validated request into d3pm map commands. Root nodes are placed next to the
    /// existing content (<c>existingBounds</c> = <c>null</c> means an empty map at the origin).
    /// </summary>
    public static AiMapBuildResult Build(ApplyAiMapRequest request, ContentBounds? existingBounds, Guid actionId, long serverTimestamp)
    {
        // ToDictionary throws on duplicate ids, which is one reason Build requires a request that
        // Validate accepted.
        Dictionary<string, AiMapNodeInput> nodesById = request.Nodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        Dictionary<string, Guid> nodeGuidById = request.Nodes.ToDictionary(node => node.Id, _ => Guid.NewGuid(), StringComparer.Ordinal);

        (double offsetX, double offsetY) = ComputeOffset(request.Nodes, existingBounds);

        List<BaseMapCommand> commands = new(request.Nodes.Count + request.Connectors.Count);

        // OrderBy is stable, so nodes at the same depth keep their request order.
        foreach (var node in request.Nodes.OrderBy(node => DepthOf(node, nodesById))) // parents before children
        {
            // Only root nodes are shifted, and child nodes keep the X and Y they were given.
            bool placeAtTopLevel = node.ParentId is null;
            commands.Add(new AddNodeMapCommand
            {
                ActionId = actionId,
                ServerTimestamp = serverTimestamp,
                NodeId = nodeGuidById[node.Id],
                X = placeAtTopLevel ? node.X + offsetX : node.X,
                Y = placeAtTopLevel ? node.Y + offsetY : node.Y,
                Width = node.Width,
                Height = node.Height,
                Type = node.Type,
                Label = node.Label,
                GroupId = node.ParentId is { } parentId ? nodeGuidById[parentId] : null,
            });
        }

        List<Guid> connectorIds = new(request.Connectors.Count);
        foreach (var connector in request.Connectors)
        {
            Guid connectorId = Guid.NewGuid();
            connectorIds.Add(connectorId);

            // Waypoints get the same offset as root nodes and are numbered by their position, and
            // an empty list is sent as null.
            List<ConnectorWaypoint>? waypoints = connector.Waypoints is { Count: > 0 } points
                ? points.Select((point, index) => new ConnectorWaypoint(point.X + offsetX, point.Y + offsetY, (byte)index)).ToList()
                : null;

            commands.Add(new AddConnectorMapCommand
            {
                ActionId = actionId,
                ServerTimestamp = serverTimestamp,
                ConnectorId = connectorId,
                FromNodeId = nodeGuidById[connector.SourceId],
                ToNodeId = nodeGuidById[connector.TargetId],
                Type = connector.Type ?? default,
                Label = connector.Label,
                SourceAnchor = connector.SourceAnchor ?? DefaultSourceAnchor,
                TargetAnchor = connector.TargetAnchor ?? DefaultTargetAnchor,
                Waypoints = waypoints,
            });
        }

        // The returned connector ids follow request order and match the order of the connector
        // commands.
        return new AiMapBuildResult(commands, nodeGuidById.Values.ToArray(), connectorIds);
    }

    /// <summary>
    /// Worked example: existing MaxX 400, MinY 50, generated root MinX 20, MinY 0 gives X = 400 +
    /// 100 - 20 = 480 and Y = 50 - 0 = 50. Both are already multiples of 10, so the offset is (480,
    /// 50).
    /// </summary>
    private static (double OffsetX, double OffsetY) ComputeOffset(
        IReadOnlyList<AiMapNodeInput> nodes,
        ContentBounds? existingBounds)
    {
        // A null value for existing bounds means the map is empty, so the generated coordinates
        // are used unchanged.
        if (existingBounds is not { } bounds)
        {
            return (0, 0);
        }

        // Only root rectangles count, so children placed outside their parent do not move the
        // offset.
        ContentBounds? generatedBounds = ContentBounds.Of(nodes
            .Where(node => node.ParentId is null)
            .Select(node => (node.X, node.Y, node.Width, node.Height)));

        // With no root nodes there is nothing to align, so no offset is applied.
        if (generatedBounds is not { } generated)
        {
            return (0, 0);
        }

        // Generated top-level content starts to the right of the existing content (snapped to the
        // diagram grid), aligned at the same top edge.
        return (SnapToGrid(bounds.MaxX + InsertGap - generated.MinX), SnapToGrid(bounds.MinY - generated.MinY));
    }

    /// <summary>
    /// Rounds up toward positive infinity to a multiple of GridStep, e.g. 483 gives 490 and -15
    /// gives -10. On X the gap therefore never shrinks below InsertGap.
    /// </summary>
    private static double SnapToGrid(double value) => Math.Ceiling(value / GridStep) * GridStep;

    /// <summary>
    /// Rejects NaN, infinite values and zero or negative sizes, but allows negative coordinates.
    /// </summary>
    private static bool HasValidGeometry(AiMapNodeInput node)
        => double.IsFinite(node.X) && double.IsFinite(node.Y)
            && double.IsFinite(node.Width) && double.IsFinite(node.Height)
            && node.Width > 0 && node.Height > 0;

    /// <summary>
    /// Follows parents until a node has none or its parent is not in the lookup, and returns true
    /// as soon as a node comes up a second time.
    /// </summary>
    private static bool HasParentCycle(AiMapNodeInput node, Dictionary<string, AiMapNodeInput> nodesById)
    {
        HashSet<string> visited = new(StringComparer.Ordinal) { node.Id };
        AiMapNodeInput current = node;
        while (current.ParentId is { } parentId && nodesById.TryGetValue(parentId, out var parent))
        {
            if (!visited.Add(parent.Id))
            {
                return true;
            }

            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Counts the ancestors found in the lookup, so a root scores 0 and its child scores 1. The
    /// loop only ends if the chain has no cycle.
    /// </summary>
    private static int DepthOf(AiMapNodeInput node, Dictionary<string, AiMapNodeInput> nodesById)
    {
        int depth = 0;
        AiMapNodeInput current = node;
        while (current.ParentId is { } parentId && nodesById.TryGetValue(parentId, out var parent))
        {
            depth++;
            current = parent;
        }

        return depth;
    }
}
