using System.Text.Json.Serialization;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
///     Partial class containing the state, event handlers, and private plumbing for the map aggregate.
/// </summary>
public partial class MapAggregate : IAggregateRoot, IAggregateApplier, IAggregateInternalSetter
{
    #region Properties

    /// <summary>
    ///     Gets or sets the ID of the current branch for this aggregate.
    ///     This is set when the aggregate is loaded and tracks which branch
    ///     the aggregate is operating on.
    /// </summary>
    [JsonInclude]
    public Guid CurrentBranchId { get; private set; }

    /// <summary>
    ///     Gets the title of the map.
    /// </summary>
    [JsonInclude]
    public string Title { get; private set; } = "";

    /// <summary>
    ///     Gets the notation used by the map.
    /// </summary>
    [JsonInclude]
    public string Notation { get; private set; } = "";

    /// <summary>
    ///     Active diagram variant/sub-type (e.g. arc42, or a future c4 / bpmn_collaboration level).
    ///     Null for single-variant notations (bpmn, erd, process_flow).
    /// </summary>
    [JsonInclude]
    public string? NotationVariant { get; private set; }

    /// <summary>
    ///     Gets the level of the map in the hierarchy.
    /// </summary>
    [JsonInclude]
    public byte Level { get; private set; }

    /// <summary>
    ///     Gets the list of nodes on the map.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("nodes")]
    private List<NodeState> _nodes = [];

    /// <summary>
    /// The private list is what JSON serialisation writes under "nodes". This read-only view is
    /// excluded so the nodes are not serialised twice.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyCollection<NodeState> Nodes => _nodes.AsReadOnly();

    /// <summary>
    ///     Gets the list of connectors on the map.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("connectors")]
    private List<ConnectorState> _connectors = [];

    /// <summary>
    /// The connectors are serialised through the private list under "connectors". This view is
    /// read-only and excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyCollection<ConnectorState> Connectors => _connectors.AsReadOnly();

    /// <summary>
    ///     Gets the list of callouts on the map.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("callouts")]
    private List<CalloutState> _callouts = [];

    /// <summary>
    /// The callouts are serialised through the private list under "callouts". This view is
    /// read-only and excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyCollection<CalloutState> Callouts => _callouts.AsReadOnly();

    #endregion
    #region IAggregateRoot Implementation

    /// <summary>
    ///     The unique identifier for the aggregate.
    /// </summary>
    [JsonInclude]
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    public Guid Id { get; private set; }

    /// <summary>
    ///     Tracks the version of the aggregate for optimistic concurrency control.
    /// </summary>
    /// <remarks>
    ///     This property is incremented with each event applied to the aggregate.
    ///     It's used to detect concurrent modifications by comparing against expected versions.
    /// </remarks>
    [JsonInclude]
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    public long Version { get; private set; }

    /// <summary>
    ///     The UserId of the user triggering the current activities.
    /// </summary>
    [JsonIgnore]
    public Guid? ActingUserId { get; private set; } = null;

    /// <summary>
    ///     Returns all uncommitted domain events.
    /// </summary>
    /// <returns>A read-only collection of uncommitted domain events.</returns>
    public IReadOnlyCollection<DomainEvent> GetUncommittedEvents() => _uncommitted.ToList().AsReadOnly();

    /// <summary>
    ///     Clears all uncommitted domain events from the aggregate root.
    /// </summary>
    public void MarkEventsAsCommitted() => _uncommitted.Clear();

    /// <summary>
    ///     Sets the active UserId
    /// </summary>
    public void SetActingUser(Guid? userId) => ActingUserId = userId;

    #endregion
    #region IAggregateApplier Implementation

    /// <summary>
    /// This is the replay path for stored events. It skips the acting-user check and the
    /// uncommitted list, and Version comes from each event.
    /// </summary>
    void IAggregateApplier.ApplyEvent(DomainEvent domainEvent) => ApplyHistoricEvent(domainEvent);
    #region IAggregateInternalSetter Implementation
    /// <summary>
    ///     Sets the internal loaded version.
    /// </summary>
    void IAggregateInternalSetter.SetLoadedVersion(long version) => Version = version;

    /// <summary>
    ///     Sets the internal branch identifier for the aggregate.
    /// </summary>
    void IAggregateInternalSetter.SetBranchId(Guid branchId) => CurrentBranchId = branchId;

    #endregion
    #endregion

    #region State
    
    /// <summary>
    ///     List of uncommitted domain events.
    /// </summary>
    private readonly List<DomainEvent> _uncommitted = [];
    #endregion
    #region State Appliers
    #region Map Events

    /// <summary>
    ///     Applies a MapCreated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(MapCreated e)
    {
        // Id comes from the event's AggregateId and stays empty until this event has been applied.
        Id = e.AggregateId;
        Title = e.Title;
        Notation = e.Notation;
        Level = e.Level;
        NotationVariant = e.NotationVariant;
    }
    #endregion
    #region Node Events

    /// <summary>
    ///     Applies a NodeAddedToMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeAddedToMap e)
    {
        // Guard against double-apply: a node that is already present is not added again.
        if (_nodes.Any(x => x.NodeId == e.NodeId))
            return;

        // Missing style fields get fixed defaults when the event is applied, not when it is
        // created. The stored event keeps its nulls, and every replay fills them in the same way.
        // LabelPlacement stays null when the event has none.
        var style = new NodeStyle
        {
            TextColor = e.TextColor ?? "var(--fg-gray-primary)",
            FillColor = e.FillColor ?? "var(--bg-accent)",
            BorderDashed = e.BorderDashed ?? false,
            BorderColor = e.BorderColor ?? "var(--fg-gray-primary)",
            FontSize = e.FontSize ?? 14,
            FontBold = e.FontBold ?? false,
            FontItalic = e.FontItalic ?? false,
            FontUnderline = e.FontUnderline ?? false,
            FontStrikethrough = e.FontStrikethrough ?? false,
            LabelPlacement = e.LabelPlacement
        };

        // A new node always starts with an empty property list. Its markers, links and object
        // source come straight from the event.
        _nodes.Add(
            new NodeState(
                e.NodeId,
                e.X,
                e.Y,
                e.Type,
                e.Width,
                e.Height,
                e.Markers,
                e.NestedMapId,
                e.ReferencedMapId,
                style,
                new List<NodePropertyState>(),
                e.GroupId,
                e.Label,
                e.LabelPlacement,
                e.ObjectSourceDataSetId,
                e.ObjectSourceRowKey
            )
        );
    }

    /// <summary>
    ///     Applies a NodeMovedOnMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeMovedOnMap e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // GroupId is always overwritten, so a move event with a null group takes the node out
            // of its group.
            var updatedNode = _nodes[nodeIndex] with { X = e.X, Y = e.Y, GroupId = e.GroupId };
            _nodes[nodeIndex] = updatedNode;
        }
    }
    /// <summary>
    ///     Applies a MarkerAddedToNode event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(MarkerAddedToNode e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // A node with no markers gets an empty list before the marker is appended. The append
            // does not check whether the marker is already there.
            var updatedNode = _nodes[nodeIndex] with
            {
                Markers = _nodes[nodeIndex].Markers?.ToList() ?? []
            };
            updatedNode.Markers.Add(e.Marker);
            _nodes[nodeIndex] = updatedNode;
        }
    }

    /// <summary>
    ///     Applies a MarkerRemovedFromNode event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(MarkerRemovedFromNode e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var updatedNode = _nodes[nodeIndex] with
            {
                Markers = _nodes[nodeIndex].Markers ?? []
            };
            // List.Remove drops only the first matching entry. Removing a marker that is not
            // present changes nothing.
            updatedNode.Markers.Remove(e.Marker);
            _nodes[nodeIndex] = updatedNode;
        }
    }

    /// <summary>
    ///     Applies a NodeRemovedFromMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeRemovedFromMap e)
    {
        // Only the node itself is removed here. RemoveNode raises the removal events for its
        // connectors as separate events before this one.
        _nodes.RemoveAll(n => n.NodeId == e.NodeId);
    }

    /// <summary>
    ///     Applies a NodeTypeChanged event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeTypeChanged e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var updatedNode = _nodes[nodeIndex] with { Type = e.NewNodeType };
            _nodes[nodeIndex] = updatedNode;
        }
    }

    /// <summary>
    ///     Applies a NodeStyleUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeStyleUpdated e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // Label placement lives both on the node and inside its style. A style whose
            // LabelPlacement is null leaves the node-level value as it was.
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                Style = e.NewStyle,
                LabelPlacement = e.NewStyle.LabelPlacement ?? _nodes[nodeIndex].LabelPlacement
            };
        }
    }

    /// <summary>
    ///     Applies a NodeSizeUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeSizeUpdated e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var updatedNode = _nodes[nodeIndex] with
            {
                Width = e.NewWidth,
                Height = e.NewHeight
            };
            _nodes[nodeIndex] = updatedNode;
        }
    }

    /// <summary>
    ///     Applies a NodeLabelUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NodeLabelUpdated e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            _nodes[nodeIndex] = _nodes[nodeIndex] with { Label = e.NewLabel };
        }
    }

    /// <summary>
    ///     Applies a PropertyAddedToNode event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyAddedToNode e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var node = _nodes[nodeIndex];
            // A node with no property list gets a new one. The id check below means re-applying
            // the same event adds nothing.
            var properties = node.Properties ?? [];

            if (properties.All(p => p.PropertyId != e.PropertyId))
            {
                properties.Add(new NodePropertyState(e.PropertyId, e.PropertyTemplateId, e.Value, e.AdditionalValue, e.CatalogRowValues, e.OrgStructValues, e.FileEntities));

                var updatedNode = node with { Properties = properties };
                _nodes[nodeIndex] = updatedNode;
            }
        }
    }

    /// <summary>
    ///     Applies a PropertyValueUpdatedOnNode event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyValueUpdatedOnNode e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var node = _nodes[nodeIndex];
            var propIndex = node.Properties.FindIndex(p => p.PropertyId == e.PropertyId);

            if (propIndex != -1)
            {
                var props = new List<NodePropertyState>(node.Properties);
                // Every value part is overwritten, nulls included, so the event alone defines the
                // property's new value.
                props[propIndex].Value = e.NewValue;
                props[propIndex].AdditionalValue = e.AdditionalValue;
                props[propIndex].CatalogRowValues = e.CatalogRowValues;
                props[propIndex].OrgStructValues = e.OrgStructValues;
                props[propIndex].FileEntities = e.FileEntities;

                var updatedNode = node with { Properties = props };
                _nodes[nodeIndex] = updatedNode;
            }
        }
    }

    /// <summary>
    ///     Applies a PropertyRemovedFromNode event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyRemovedFromNode e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            var node = _nodes[nodeIndex];
            if (node.Properties is not null)
            {
                var props = new List<NodePropertyState>(node.Properties);
                // Every property with this id is removed. An absent id changes nothing, and a null
                // list stays null.
                props.RemoveAll(p => p.PropertyId == e.PropertyId);

                var updatedNode = node with { Properties = props };
                _nodes[nodeIndex] = updatedNode;
            }
        }
    }
    #endregion
    #region Connector Events

    /// <summary>
    ///     Applies a ConnectorAddedToMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorAddedToMap e)
    {
        // Guard against double-apply of an already-present connector.
        if (_connectors.Any(x => x.ConnectorId == e.ConnectorId))
            return;

        // A connector starts with the default style, no markers, no waypoints and a null property
        // list. AddConnector fills these in with separate events right after this one.
        _connectors.Add(new ConnectorState(
            e.ConnectorId,
            e.FromNodeId,
            e.ToNodeId,
            e.Type,
            e.SourceAnchor,
            e.TargetAnchor,
            new ConnectorStyle(), // Default style
            new List<WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType>(), // Empty markers
            new List<ConnectorWaypoint>(), // Empty handles
            e.Label,
            null // Properties will be added later
        ));
    }

    /// <summary>
    ///     Applies a ConnectorRemovedFromMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorRemovedFromMap e)
    {
        _connectors.RemoveAll(c => c.ConnectorId == e.ConnectorId);
    }

    /// <summary>
    ///     Applies a ConnectorTypeChanged event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorTypeChanged e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            _connectors[connectorIndex] = _connectors[connectorIndex] with { Type = e.NewConnectorType };
        }
    }

    /// <summary>
    ///     Applies a ConnectorStyleUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorStyleUpdated e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            _connectors[connectorIndex] = _connectors[connectorIndex] with { Style = e.NewStyle };
        }
    }

    /// <summary>
    ///     Applies a ConnectorLabelUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorLabelUpdated e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            _connectors[connectorIndex] = _connectors[connectorIndex] with { Label = e.NewLabel };
        }
    }

    /// <summary>
    ///     Applies a MarkerAddedToConnector event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(MarkerAddedToConnector e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            // A marker already on the connector is skipped, so applying this event twice stores it
            // once.
            var markers = _connectors[connectorIndex].Markers ?? [];
            if (!markers.Contains(e.Marker))
            {
                markers.Add(e.Marker);
                _connectors[connectorIndex] = _connectors[connectorIndex] with { Markers = markers };
            }
        }
    }

    /// <summary>
    ///     Applies a MarkerRemovedFromConnector event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(MarkerRemovedFromConnector e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            var connector = _connectors[connectorIndex];
            if (connector.Markers != null && connector.Markers.Contains(e.Marker))
            {
                // The marker list is copied before removal, so the list held by the previous
                // connector state is not changed.
                var markers = new List<WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType>(connector.Markers);
                markers.Remove(e.Marker);
                _connectors[connectorIndex] = connector with { Markers = markers };
            }
        }
    }

    /// <summary>
    ///     Applies a ConnectorHandlesAndWaypointsUpdated event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorHandlesAndWaypointsUpdated e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            // Waypoints and both anchors are replaced together, so an empty list clears the route.
            _connectors[connectorIndex] = _connectors[connectorIndex] with { Waypoints = e.Waypoints, SourceAnchor = e.SourceAnchor, TargetAnchor = e.TargetAnchor };
        }
    }

    /// <summary>
    ///     Applies a ConnectorReconnected event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(ConnectorReconnected e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            // A null waypoint list in the event keeps the connector's current route. Anchors and
            // both end nodes are always replaced.
            _connectors[connectorIndex] = _connectors[connectorIndex] with
            {
                FromNodeId = e.FromNodeId,
                ToNodeId = e.ToNodeId,
                SourceAnchor = e.SourceAnchor,
                TargetAnchor = e.TargetAnchor,
                Waypoints = e.Waypoints ?? _connectors[connectorIndex].Waypoints
            };
        }
    }

    /// <summary>
    ///     Applies a PropertyAddedToConnector event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyAddedToConnector e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            var connector = _connectors[connectorIndex];
            // A connector with no property list gets a new one, and an id that is already present
            // is ignored.
            var properties = connector.Properties ?? [];

            if (properties.All(p => p.PropertyId != e.PropertyId))
            {
                properties.Add(new ConnectorPropertyState(e.PropertyId, e.PropertyTemplateId, e.Value));

                var updatedConnector = connector with { Properties = properties };
                _connectors[connectorIndex] = updatedConnector;
            }
        }
    }

    /// <summary>
    ///     Applies a PropertyValueUpdatedOnConnector event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyValueUpdatedOnConnector e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            var connector = _connectors[connectorIndex];
            // A connector whose property list is null yields index -1, so the event is ignored for
            // it.
            var propIndex = connector.Properties?.FindIndex(p => p.PropertyId == e.PropertyId) ?? -1;

            if (propIndex != -1 && connector.Properties is not null)
            {
                var newProperties = new List<ConnectorPropertyState>(connector.Properties);
                newProperties[propIndex].Value = e.NewValue;

                var updatedConnector = connector with { Properties = newProperties };
                _connectors[connectorIndex] = updatedConnector;
            }
        }
    }

    /// <summary>
    ///     Applies a PropertyRemovedFromConnector event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyRemovedFromConnector e)
    {
        var connectorIndex = _connectors.FindIndex(c => c.ConnectorId == e.ConnectorId);
        if (connectorIndex != -1)
        {
            var connector = _connectors[connectorIndex];
            if (connector.Properties is not null)
            {
                var props = new List<ConnectorPropertyState>(connector.Properties);
                props.RemoveAll(p => p.PropertyId == e.PropertyId);

                var updatedConnector = connector with { Properties = props };
                _connectors[connectorIndex] = updatedConnector;
            }
        }
    }
    #endregion
    #region Callout Events

    /// <summary>
    ///     Applies a CalloutAddedToMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutAddedToMap e)
    {
        // Guard against double-apply of an already-present callout.
        if (_callouts.Any(c => c.CalloutId == e.CalloutId))
            return;

        // The template ids are copied into a new list, so later changes to the event's list do not
        // reach the callout state.
        _callouts.Add(new CalloutState(
            e.CalloutId,
            e.NodeId,
            e.X,
            e.Y,
            e.Width,
            e.Height,
            e.Value,
            e.GroupId,
            e.ShowNumber,
            e.ShowName,
            e.ShowTime,
            e.PropertyTemplateIds != null ? new List<int>(e.PropertyTemplateIds) : null,
            e.TextColor,
            e.FontSize,
            e.FontBold,
            e.FontItalic,
            e.FontUnderline,
            e.FontStrikethrough
        ));
    }

    /// <summary>
    ///     Applies a CalloutRemovedFromMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutRemovedFromMap e)
    {
        _callouts.RemoveAll(c => c.CalloutId == e.CalloutId);
    }

    /// <summary>
    ///     Applies a CalloutMovedOnMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutMovedOnMap e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            _callouts[calloutIndex] = callout with
            {
                X = e.NewX,
                Y = e.NewY,
                GroupId = e.NewGroupId
            };
        }
    }

    /// <summary>
    ///     Applies a CalloutSizeUpdatedOnMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutSizeUpdatedOnMap e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            _callouts[calloutIndex] = callout with
            {
                Width = e.NewWidth,
                Height = e.NewHeight
            };
        }
    }

    /// <summary>
    ///     Applies a CalloutValueUpdatedOnMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutValueUpdatedOnMap e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            // A null value is stored as an empty string, the same as AddCallout does for a missing
            // value.
            _callouts[calloutIndex] = callout with
            {
                Value = e.NewValue ?? string.Empty
            };
        }
    }

    /// <summary>
    ///     Applies a CalloutStyleUpdatedOnMap event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(CalloutStyleUpdatedOnMap e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            // A null field keeps the callout's current value, so this event cannot set a style
            // field back to null.
            _callouts[calloutIndex] = callout with
            {
                TextColor = e.TextColor ?? callout.TextColor,
                FontSize = e.FontSize ?? callout.FontSize,
                FontBold = e.FontBold ?? callout.FontBold,
                FontItalic = e.FontItalic ?? callout.FontItalic,
                FontUnderline = e.FontUnderline ?? callout.FontUnderline,
                FontStrikethrough = e.FontStrikethrough ?? callout.FontStrikethrough
            };
        }
    }

    /// <summary>
    ///     Applies a PropertyTemplateAttachedToCallout event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyTemplateAttachedToCallout e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            var propertyTemplateIds = callout.PropertyTemplateIds ?? [];

            if (!propertyTemplateIds.Contains(e.PropertyTemplateId))
            {
                // A new list is built, so the previous callout state's list is left unchanged.
                var updatedPropertyTemplateIds = new List<int>(propertyTemplateIds) { e.PropertyTemplateId };
                _callouts[calloutIndex] = callout with { PropertyTemplateIds = updatedPropertyTemplateIds };
            }
        }
    }

    /// <summary>
    ///     Applies a PropertyTemplateDetachedFromCallout event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(PropertyTemplateDetachedFromCallout e)
    {
        var calloutIndex = _callouts.FindIndex(c => c.CalloutId == e.CalloutId);
        if (calloutIndex != -1)
        {
            var callout = _callouts[calloutIndex];
            if (callout.PropertyTemplateIds is not null && callout.PropertyTemplateIds.Contains(e.PropertyTemplateId))
            {
                var updatedPropertyTemplateIds = new List<int>(callout.PropertyTemplateIds);
                updatedPropertyTemplateIds.Remove(e.PropertyTemplateId);

                // Set to null if empty, otherwise keep the updated list
                var propertyTemplateIdsToSet = updatedPropertyTemplateIds.Count > 0 ? updatedPropertyTemplateIds : null;
                // After a detach, an emptied list is stored as null. The attach and detach checks
                // treat null the same as a list without the id.
                _callouts[calloutIndex] = callout with { PropertyTemplateIds = propertyTemplateIdsToSet };
            }
        }
    }
    #endregion
    #region Map Link Events

    /// <summary>
    ///     Applies a NestedMapLinked event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NestedMapLinked e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // Only NestedMapId is set here. Any referenced map is cleared by a MapUnreferenced
            // event that the commands raise beforehand.
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                NestedMapId = e.ChildMapId
            };
        }
    }

    /// <summary>
    ///     Applies a NestedMapUnlinked event to the aggregate.
    /// </summary>
    /// <param name="e">The domain event to apply.</param>
    private void Apply(NestedMapUnlinked e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // The map id recorded in the event is not needed here. Unlinking just clears the
            // field.
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                NestedMapId = null
            };
        }
    }

    private void Apply(MapReferenced e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                ReferencedMapId = e.SourceMapId
            };
        }
    }

    private void Apply(MapUnreferenced e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                ReferencedMapId = null
            };
        }
    }

    private void Apply(NodeLinkedToObjectSource e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            // The data set id and the row key are always set together, and they are cleared
            // together when the node is unlinked.
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                ObjectSourceDataSetId = e.DataSetId,
                ObjectSourceRowKey = e.RowKey
            };
        }
    }

    private void Apply(NodeUnlinkedFromObjectSource e)
    {
        var nodeIndex = _nodes.FindIndex(n => n.NodeId == e.NodeId);
        if (nodeIndex != -1)
        {
            _nodes[nodeIndex] = _nodes[nodeIndex] with
            {
                ObjectSourceDataSetId = null,
                ObjectSourceRowKey = null
            };
        }
    }
    #endregion
    #endregion
    #region State Helpers
    /// <summary>
    ///     Returns true when the node is a road whose parent group node is itself a road node.
    ///     Such nested roads use relaxed minimal sizes when resized.
    /// </summary>
    private bool IsNestedRoad(NodeState node)
    {
        // Both the node and the node its GroupId points to must be road types. A GroupId that
        // points to no existing node counts as not nested.
        if (!WelveLia.Shared.Helpers.MapServiceHelpers.IsRoad(node.Type))
            return false;
        if (!node.GroupId.HasValue)
            return false;
        var groupId = node.GroupId.Value;
        return _nodes.Any(parent =>
            parent.NodeId == groupId
            && WelveLia.Shared.Helpers.MapServiceHelpers.IsRoad(parent.Type));
    }

    /// <summary>
    ///     Finds a node by its ID or throws a NodeNotFoundException.
    /// </summary>
    /// <param name="nodeId">The ID of the node to find.</param>
    /// <returns>The node if found.</returns>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    private NodeState FindNodeOrFail(Guid nodeId)
    {
        // Node ids are kept unique by the add commands and the double-apply guard, so the first
        // match is the only match.
        var node = _nodes.FirstOrDefault(n => n.NodeId == nodeId);
        if (node == null) throw new Exceptions.NodeNotFoundException(Id, nodeId);
        return node;
    }

    /// <summary>
    ///     Finds a connector by its ID or throws a ConnectorNotFoundException.
    /// </summary>
    /// <param name="connectorId">The ID of the connector to find.</param>
    /// <returns>The connector if found.</returns>
    /// <exception cref="Exceptions.ConnectorNotFoundException">Thrown when no connector exists with the specified connectorId.</exception>
    private ConnectorState FindConnectorOrFail(Guid connectorId)
    {
        var connector = _connectors.FirstOrDefault(c => c.ConnectorId == connectorId);
        if (connector == null) throw new Exceptions.ConnectorNotFoundException(Id, connectorId);
        return connector;
    }

    /// <summary>
    ///     Finds a callout by its ID.
    /// </summary>
    /// <param name="calloutId">The callout ID to find.</param>
    /// <returns>The callout state if found.</returns>
    /// <exception cref="ArgumentException">Thrown when callout is not found.</exception>
    private CalloutState FindCalloutOrFail(Guid calloutId)
    {
        var callout = _callouts.FirstOrDefault(c => c.CalloutId == calloutId);
        // A missing callout throws ArgumentException, not a dedicated not-found exception as nodes
        // and connectors do.
        if (callout == null) throw new ArgumentException("Callout not found.", nameof(calloutId));
        return callout;
    }

    /// <summary>
    ///     Validates a C4 element type against the active diagram level's allowed element set
    ///     and per-level maximum counts. No-ops for non-C4 notations.
    /// </summary>
    private void ValidateC4ElementType(string type)
    {
        // The C4 rules apply only when the notation is exactly "c4" and a variant is set. A C4 map
        // without a variant accepts any element of its notation.
        if (Notation != "c4" || NotationVariant == null) return;

        // A variant that has no entry in the table rejects every element type.
        if (!Shared.Constants.NotationElements.C4Elements.ElementsByVariant.TryGetValue(NotationVariant, out var allowedElements)
            || !allowedElements.Contains(type))
            throw new ArgumentException($"Element type '{type}' is not allowed for C4 detail level '{NotationVariant}'.");

        // Types without a configured maximum are unlimited. With a maximum of 1 and one node of
        // that type already present, the next add or type change to it throws.
        if (Shared.Constants.NotationElements.C4Elements.MaxElementCounts.TryGetValue(NotationVariant, out var maxCounts)
            && maxCounts.TryGetValue(type, out var max))
        {
            // The count covers every node of this type on the map, grouped or not.
            var currentCount = _nodes.Count(n => n.Type == type);
            if (currentCount >= max)
                throw new InvalidOperationException($"Maximum {max} element(s) of type '{type}' allowed on C4 '{NotationVariant}' level.");
        }
    }
    #endregion
    #region Event Handling
    /// <summary>
    ///     Applies a new domain event to the aggregate state and tracks it as uncommitted.
    /// </summary>
    /// <param name="domainEvent">The domain event to apply.</param>
    /// <remarks>
    ///     This method applies the event to update the aggregate's state,
    ///     increments the version, and adds the event to the uncommitted changes list.
    /// </remarks>
    private void ApplyNewEvent(DomainEvent domainEvent)
    {
        // Validate that ActingUserId is set before applying any new events
        if (ActingUserId == null)
            throw new InvalidOperationException("ActingUserId must be set before applying new events. Call SetActingUser() first.");

        // The state is changed before Version moves and before the event is queued. If an applier
        // throws, Version and the uncommitted list stay as they were. New events are numbered one
        // after another: an aggregate loaded at version 5 that raises two events stamps them 6 and
        // 7.
        ApplyEventLogic(domainEvent);
        Version++;
        domainEvent.Version = Version;
        domainEvent.UserId = ActingUserId.Value;
        _uncommitted.Add(domainEvent);
    }

    /// <summary>
    ///     Applies a historic domain event to the aggregate state without tracking it as uncommitted.
    /// </summary>
    /// <param name="domainEvent">The domain event to apply.</param>
    /// <remarks>
    ///     This method is used when rehydrating an aggregate from its event stream.
    ///     It updates the aggregate state, keeps the version from the event stream,
    ///     and does not add the event to the uncommitted changes list.
    /// </remarks>
    private void ApplyHistoricEvent(DomainEvent domainEvent)
    {
        ApplyEventLogic(domainEvent);
        // Version is taken from the stored event instead of being incremented, so replay
        // reproduces the stored numbering exactly, gaps included.
        Version = domainEvent.Version;
    }
    /// <summary>
    ///     Applies the domain event logic to update the aggregate state.
    /// </summary>
    /// <param name="domainEvent">The domain event to apply.</param>
    private void ApplyEventLogic(DomainEvent domainEvent)
    {
        // Every event type the commands raise needs a case here. An unhandled type throws
        // ArgumentOutOfRangeException, which stops a replay as well as a new edit.
        switch (domainEvent)
        {
            case MapCreated e:
                Apply(e);
                break;
            case NodeAddedToMap e:
                Apply(e);
                break;
            case NodeMovedOnMap e:
                Apply(e);
                break;
            case NodeRemovedFromMap e:
                Apply(e);
                break;
            case NodeTypeChanged e:
                Apply(e);
                break;
            case NodeStyleUpdated e:
                Apply(e);
                break;
            case NodeSizeUpdated e:
                Apply(e);
                break;
            case NodeLabelUpdated e:
                Apply(e);
                break;
            case MarkerAddedToNode e:
                Apply(e);
                break;
            case MarkerRemovedFromNode e:
                Apply(e);
                break;
            case ConnectorAddedToMap e:
                Apply(e);
                break;
            case ConnectorRemovedFromMap e:
                Apply(e);
                break;
            case ConnectorTypeChanged e:
                Apply(e);
                break;
            case ConnectorStyleUpdated e:
                Apply(e);
                break;
            case ConnectorLabelUpdated e:
                Apply(e);
                break;
            case MarkerAddedToConnector e:
                Apply(e);
                break;
            case MarkerRemovedFromConnector e:
                Apply(e);
                break;
            case ConnectorHandlesAndWaypointsUpdated e:
                Apply(e);
                break;
            case ConnectorReconnected e:
                Apply(e);
                break;
            case PropertyAddedToNode e:
                Apply(e);
                break;
            case PropertyValueUpdatedOnNode e:
                Apply(e);
                break;
            case PropertyRemovedFromNode e:
                Apply(e);
                break;
            case PropertyAddedToConnector e:
                Apply(e);
                break;
            case PropertyValueUpdatedOnConnector e:
                Apply(e);
                break;
            case PropertyRemovedFromConnector e:
                Apply(e);
                break;
            case NestedMapLinked e:
                Apply(e);
                break;
            case NestedMapUnlinked e:
                Apply(e);
                break;
            case MapReferenced e:
                Apply(e);
                break;
            case MapUnreferenced e:
                Apply(e);
                break;
            case NodeLinkedToObjectSource e:
                Apply(e);
                break;
            case NodeUnlinkedFromObjectSource e:
                Apply(e);
                break;
            case CalloutAddedToMap e:
                Apply(e);
                break;
            case CalloutRemovedFromMap e:
                Apply(e);
                break;
            case CalloutMovedOnMap e:
                Apply(e);
                break;
            case CalloutSizeUpdatedOnMap e:
                Apply(e);
                break;
            case CalloutValueUpdatedOnMap e:
                Apply(e);
                break;
            case CalloutStyleUpdatedOnMap e:
                Apply(e);
                break;
            case PropertyTemplateAttachedToCallout e:
                Apply(e);
                break;
            case PropertyTemplateDetachedFromCallout e:
                Apply(e);
                break;
            // This event changes no map state, but during replay it still passes through
            // ApplyHistoricEvent, so Version takes its number.
            case Events.Branchs.BranchForked:
                // BranchForked does not affect map aggregate state.
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(domainEvent),
                    $"Unknown event type: {domainEvent.GetType().Name}");
        }
    }
    #endregion
}
