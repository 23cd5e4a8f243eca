/*
 * Immutable positional records that capture the state of a process map's nodes and of the
 * connectors between them. Connectors refer to nodes only by Guid id.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Record equality compares the list members by reference, so two states whose lists hold the same
/// items are unequal unless they share the same list instances.
/// </summary>
public record NodeState(
    Guid NodeId,
    double X,
    double Y,
    string Type,
    double Width,
    double Height,
    List<NotationElementMarkerType>? Markers = null,
    Guid? NestedMapId = null,
    Guid? ReferencedMapId = null,
    NodeStyle? Style = null,
    List<NodePropertyState>? Properties = null,
    Guid? GroupId = null,
    string? Label = null,
    LabelPlacementType? LabelPlacement = null,
    Guid? ObjectSourceDataSetId = null,
    string? ObjectSourceRowKey = null
);

/// <summary>
/// FromNodeId and ToNodeId are bare ids, and nothing here checks that matching NodeState entries
/// exist.
/// </summary>
public record ConnectorState(
    Guid ConnectorId,
    Guid FromNodeId,
    Guid ToNodeId,
    ConnectionType Type,
    ConnectorAnchor? SourceAnchor = null,
    ConnectorAnchor? TargetAnchor = null,
    ConnectorStyle? Style = null,
    List<ConnectorMarkerType>? Markers = null,
    List<ConnectorWaypoint>? Waypoints = null,
    string? Label = null,
    List<ConnectorPropertyState>? Properties = null
);
