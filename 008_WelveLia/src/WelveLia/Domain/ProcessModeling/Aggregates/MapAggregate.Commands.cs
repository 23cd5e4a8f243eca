using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
///     Partial class containing command handlers and event factories for the map aggregate.
/// </summary>
public partial class MapAggregate
{
    #region Map Creation

    /// <summary>
    ///     Creates a new map aggregate instance.
    /// </summary>
    /// <param name="mapId">The ID of the map to create.</param>
    /// <param name="branchId">The ID of the initial branch.</param>
    /// <param name="title">The title of the map.</param>
    /// <param name="notation">The notation of the map.</param>
    /// <param name="level">The level of the map in the hierarchy.</param>
    /// <param name="notationVariant">The diagram variant/sub-type (defaults to the notation's default variant).</param>
    /// <param name="userId">The optional ID of the user creating the map.</param>
    /// <returns>A new MapAggregate instance with the creation event applied.</returns>
    /// <exception cref="ArgumentException">
    ///     Thrown if title is empty or notation is not found in valid notations.
    /// </exception>
    public static MapAggregate Create(Guid mapId, Guid branchId, string title, string notation, byte level = 1, string? notationVariant = null, Guid? userId = null)
    {
        if (mapId == Guid.Empty) throw new ArgumentException("Map ID cannot be empty.", nameof(mapId));
        if (branchId == Guid.Empty) throw new ArgumentException("Branch ID cannot be empty.", nameof(branchId));
        // Level is a byte, so zero is the only value below the accepted range of 1 to 255.
        if (level is 0) throw new ArgumentException("Level must be greater than zero.", nameof(level));
        if (string.IsNullOrWhiteSpace(notation)) throw new ArgumentException("Notation cannot be empty.", nameof(notation));
        // The notation must equal one of the known notations exactly. Case differences are
        // rejected, and blank values were already refused just above.
        if (Shared.Constants.Notations.GetAll().FirstOrDefault(x => x == notation) == null)
            throw new ArgumentException("Notation not found.", nameof(notation));
        // The variant is always validated against the chosen notation, including when it is null.
        if (!Shared.Constants.NotationVariants.IsValid(notation, notationVariant))
            throw new ArgumentException($"Invalid notation variant '{notationVariant}' for notation '{notation}'.", nameof(notationVariant));
        // The title is checked last and throws the domain exception, not ArgumentException. mapId
        // is passed because the aggregate does not exist yet.
        if (string.IsNullOrWhiteSpace(title))
            throw new Exceptions.InvalidMapTitleException(mapId, title);

        // Every factory except the creation one reads CurrentBranchId. Setting it here puts all
        // later events on the same branch as the creation event.
        var aggregate = new MapAggregate { CurrentBranchId = branchId };
        // ApplyNewEvent throws InvalidOperationException when no acting user is set. A null userId
        // therefore makes Create fail after every argument check has passed.
        aggregate.SetActingUser(userId);
        // Id is still empty at this point. The creation event carries mapId as its AggregateId,
        // and applying it sets Id.
        aggregate.ApplyNewEvent(aggregate.CreateMapCreatedEvent(mapId, title, notation, level, branchId, notationVariant));
        return aggregate;
    }

    #endregion
    #region Nodes
    #region Commands

    /// <summary>
    ///     Adds a new node to the map.
    /// </summary>
    /// <param name="nodeId">The unique identifier for the new node.</param>
    /// <param name="type">The type of the node (e.g., "shape", "branch").</param>
    /// <param name="nestedMapId">The nested map ID (optional, for embedded child maps)</param>
    /// <param name="referencedMapId">The referenced map ID (optional, for shared library components)</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when nodeId is empty.</exception>
    /// <exception cref="ArgumentException">Thrown when type is empty or whitespace.</exception>
    /// <exception cref="Exceptions.NodeAlreadyExistsException">Thrown when a node with the same ID already exists.</exception>
    /// <exception cref="ArgumentException">Thrown when width is less than or equal to 0.</exception>
    /// <exception cref="ArgumentException">Thrown when height is less than or equal to 0.</exception>
    /// <exception cref="InvalidOperationException">Thrown when no acting user has been set.</exception>
    /// <exception cref="ArgumentException">Thrown when the notation element is not found or not allowed on the C4 level.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the C4 level's maximum count for the type is reached.</exception> 
    /// <remarks>
    ///     This method raises a <see cref="NodeAddedToMap" /> event, which is applied to the aggregate's state.
    /// </remarks>
    public void AddNode(
        Guid nodeId,
        double x,
        double y,
        double width,
        double height,
        string type,
        Guid? groupId = null,
        string? label = null,
        string? textColor = null,
        string? fillColor = null,
        bool? borderDashed = null,
        string? borderColor = null,
        int? fontSize = null,
        bool? fontBold = null,
        bool? fontItalic = null,
        bool? fontUnderline = null,
        bool? fontStrikethrough = null,
        List<Shared.Constants.NotationElementMarkerType>? markers = null,
        Guid? nestedMapId = null,
        Guid? referencedMapId = null,
        Shared.Enums.LabelPlacementType? labelPlacement = null,
        Guid? objectSourceDataSetId = null,
        string? objectSourceRowKey = null)
    {
        // All checks run before any event is applied, so a rejected node leaves no event and no
        // state change. Id here is the map's id.
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        if (string.IsNullOrWhiteSpace(type)) throw new ArgumentException("Node type cannot be empty.", nameof(type));
        if (width <= 0) throw new ArgumentException("Width must be greater than zero.", nameof(width));
        if (height <= 0) throw new ArgumentException("Height must be greater than zero.", nameof(height));
        // The type must be an element of this map's own notation. Element names from other
        // notations are rejected.
        if (Shared.Constants.Notations.GetElements(Notation).FirstOrDefault(ntn => ntn == type) == null) throw new ArgumentException("Notation element not found.", nameof(type));
        // For C4 maps with a variant, this enforces the level's allowed element set and its
        // per-type maximum. A node added at the limit throws InvalidOperationException.
        ValidateC4ElementType(type);
        // The duplicate-id check runs after the type checks. An existing id with an invalid type
        // reports the type error first.
        if (_nodes.Any(n => n.NodeId == nodeId)) throw new Exceptions.NodeAlreadyExistsException(Id, nodeId);

        // The node event already carries nestedMapId and referencedMapId, and its applier stores
        // both on the node. referencedMapId is recorded only through this event, with no
        // MapReferenced event.
        ApplyNewEvent(CreateNodeAddedEvent(nodeId, x, y, width, height, type, groupId, label, textColor, fillColor, borderDashed, borderColor, fontSize, fontBold, fontItalic, fontUnderline, fontStrikethrough, nestedMapId, referencedMapId, markers, labelPlacement, objectSourceDataSetId, objectSourceRowKey));

        // If a nested map is given, also record the link to it.
        if (nestedMapId.HasValue)
            ApplyNewEvent(CreateNestedMapLinkedEvent(nodeId, nestedMapId.Value));
    }

    /// <summary>
    ///     Moves a node to a new position on the map in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to move.</param>
    /// <param name="newX">The new X coordinate for the node.</param>
    /// <param name="newY">The new Y coordinate for the node.</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when the provided nodeId is empty.</exception>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    /// <exception cref="InvalidOperationException">Thrown when no acting user has been set.</exception>
    /// <remarks>
    ///     This method raises a <see cref="NodeMovedOnMap" /> event and applies it to the aggregate's state.
    ///     The node's position is updated in memory only and does not persist to the database
    ///     until the aggregate is saved through the appropriate command handler.
    /// </remarks>
    public void MoveNode(Guid nodeId, double newX, double newY, Guid? groupId = null)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // Skip if position and group membership are unchanged (e.g., a plain click selection).
        if (node.X == newX && node.Y == newY && node.GroupId == groupId)
            return;

        // The group is replaced, not merged. A move that omits groupId takes the node out of its
        // group, even when X and Y stay the same.
        ApplyNewEvent(CreateNodeMovedEvent(nodeId, newX, newY, groupId));
    }

    /// <summary>
    ///     Removes a node from the map in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to remove.</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when the provided nodeId is empty.</exception>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    /// <exception cref="InvalidOperationException">Thrown when no acting user has been set.</exception>
    /// <remarks>
    ///     This method raises a <see cref="NodeRemovedFromMap" /> event and applies it to the aggregate's state.
    ///     The node is removed from memory only and does not persist to the database
    ///     until the aggregate is saved through the appropriate command handler.
    /// </remarks>
    public void RemoveNode(Guid nodeId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // The unlink is raised while the node still exists, because its factory reads the node's
        // NestedMapId to record which map was detached. After the node is removed, that lookup
        // would record null.
        if (node.NestedMapId.HasValue)
            ApplyNewEvent(CreateNestedMapUnlinkedEvent(nodeId));

        // Delete any connectors that reference this node
        var connectorsToRemove = _connectors.Where(c => c.FromNodeId == nodeId || c.ToNodeId == nodeId).ToList();
        // The connector ids were collected into a list first because applying each removal changes
        // _connectors. Connectors go before the node, so the stream never holds a connector whose
        // end has already been removed.
        foreach (var connector in connectorsToRemove) ApplyNewEvent(CreateConnectorRemovedEvent(connector.ConnectorId));

        // The node removal is always the last event. A node with a nested map and two connectors
        // raises four events, and Version advances by four.
        ApplyNewEvent(CreateNodeRemovedEvent(nodeId));
    }

    /// <summary>
    ///     Changes the type of a node in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to change.</param>
    /// <param name="newNodeType">The new type to assign to the node.</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when the provided nodeId is empty.</exception>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    /// <exception cref="ArgumentException">Thrown when newNodeType is empty or whitespace.</exception>
    /// <exception cref="InvalidOperationException">Thrown when no acting user has been set.</exception>
    /// <exception cref="ArgumentException">Thrown when newNodeType is empty or notation element is not found.</exception>
    /// <exception cref="Exceptions.ObjectInstanceTypeReadOnlyException">Thrown when node is linked to an object source.</exception>
    /// <remarks>
    ///     This method raises a <see cref="NodeTypeChanged" /> event and applies it to the aggregate's state.
    ///     The node type is updated in memory only and does not persist to the database
    ///     until the aggregate is saved through the appropriate command handler.
    /// </remarks>
    public void ChangeNodeType(Guid nodeId, string newNodeType)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        if (string.IsNullOrWhiteSpace(newNodeType))
            throw new ArgumentException("New node type cannot be empty.", nameof(newNodeType));

        var node = FindNodeOrFail(nodeId);
        // Skip if the type is already what we asked for
        if (node.Type == newNodeType)
            return;

        // The no-op check comes before this one. Setting a linked node to the type it already has
        // succeeds silently, and any other type throws.
        if (node.ObjectSourceDataSetId.HasValue)
            throw new Exceptions.ObjectInstanceTypeReadOnlyException(Id, nodeId);
        if (Shared.Constants.Notations.GetElements(Notation).FirstOrDefault(ntn => ntn == newNodeType) == null)
            throw new ArgumentException("Notation element not found.", nameof(newNodeType));
        // The C4 maximum counts only the nodes that already have the new type. The node being
        // changed is not among them, because an equal type returned earlier.
        ValidateC4ElementType(newNodeType);

        // Only the type changes here. Style, size, markers and links stay as they are.
        ApplyNewEvent(CreateNodeTypeChangedEvent(nodeId, newNodeType));
    }

    /// <summary>
    ///     Updates the style of a node in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to restyle.</param>
    /// <param name="textColor">The text colour.</param>
    /// <param name="fillColor">The fill colour.</param>
    /// <param name="borderDashed">Whether the border is dashed.</param>
    /// <param name="borderColor">The border colour.</param>
    /// <param name="fontSize">The font size in pixels.</param>
    /// <param name="fontBold">Whether the font is bold.</param>
    /// <param name="fontItalic">Whether the font is italic.</param>
    /// <param name="fontUnderline">Whether the font is underlined.</param>
    /// <param name="fontStrikethrough">Whether the font is struck through.</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when the provided nodeId is empty.</exception>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    /// <remarks>
    ///     This method raises a <see cref="NodeStyleUpdated" /> event and applies it to the aggregate's state.
    /// </remarks>
    public void UpdateNodeStyle(Guid nodeId, string? textColor, string? fillColor, bool? borderDashed, string? borderColor, int? fontSize, bool? fontBold, bool? fontItalic, bool? fontUnderline, bool? fontStrikethrough, Shared.Enums.LabelPlacementType? labelPlacement = null)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // A node without a style is merged onto the NodeStyle defaults, so a partial update still
        // produces a complete style.
        var current = node.Style ?? new NodeStyle();

        // Merge the supplied fields onto the node's current style so a partial update (e.g. only
        // the fill colour) doesn't reset the other settings to defaults.
        var newStyle = new NodeStyle
        {
            TextColor = textColor ?? current.TextColor,
            FillColor = fillColor ?? current.FillColor,
            BorderDashed = borderDashed ?? current.BorderDashed,
            BorderColor = borderColor ?? current.BorderColor,
            FontSize = fontSize ?? current.FontSize,
            FontBold = fontBold ?? current.FontBold,
            FontItalic = fontItalic ?? current.FontItalic,
            FontUnderline = fontUnderline ?? current.FontUnderline,
            FontStrikethrough = fontStrikethrough ?? current.FontStrikethrough,
            LabelPlacement = labelPlacement ?? current.LabelPlacement
        };

        // Skip if nothing actually changed
        if (newStyle == current)
            return;

        // The event carries the whole merged style, and its applier replaces the node's style with
        // it. Because null means "keep", no field can be set back to null through this method.
        ApplyNewEvent(CreateNodeStyleUpdatedEvent(nodeId, newStyle));
    }

    /// <summary>
    ///     Updates the size of a node in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to resize.</param>
    /// <param name="newWidth">The new width of the node.</param>
    /// <param name="newHeight">The new height of the node.</param>
    /// <exception cref="Exceptions.InvalidNodeIdException">Thrown when the provided nodeId is empty.</exception>
    /// <exception cref="Exceptions.NodeNotFoundException">Thrown when no node exists with the specified nodeId.</exception>
    /// <exception cref="ArgumentException">Thrown when newWidth or newHeight is less than minimal size.</exception>
    /// <remarks>
    ///     This method raises a <see cref="NodeSizeUpdated" /> event and applies it to the aggregate's state.
    ///     The node's size is updated in memory only and does not persist to the database
    ///     until the aggregate is saved through the appropriate command handler.
    /// </remarks>
    public void UpdateNodeSize(Guid nodeId, double newWidth, double newHeight)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // The minimum depends on the map's notation and on the node's current type.
        var minimalSize = Shared.Constants.DefaultShapeSettings.GetMinimalSize(Notation, node.Type);
        int minWidth = minimalSize.Width;
        int minHeight = minimalSize.Height;

        // Nested roads (subprocesses parented inside another road) may shrink below the standard
        // minimum: both sides use the smaller of the two minimal dimensions.
        if (IsNestedRoad(node))
        {
            // Both sides take the smaller minimum. A minimum of 120 by 80 becomes 80 by 80 for a
            // nested road.
            int constrainedMin = Math.Min(minWidth, minHeight);
            minWidth = minHeight = constrainedMin;
        }

        // Both limits are inclusive and there is no upper limit. The check runs before the no-op
        // test, so sending the node's current size fails if that size is below the minimum.
        if (newWidth < minWidth)
            throw new ArgumentException($"Width must be greater than or equal to {minWidth}.", nameof(newWidth));
        if (newHeight < minHeight)
            throw new ArgumentException($"Height must be greater than or equal to {minHeight}.", nameof(newHeight));

        // Skip if dimensions are unchanged
        if (Math.Abs(node.Width - newWidth) < 0.001 && Math.Abs(node.Height - newHeight) < 0.001)
            return;

        // A difference below 0.001 in both dimensions counts as no change. Going from 100 to
        // 100.0005 raises nothing, while 100 to 100.002 raises an event.
        ApplyNewEvent(CreateNodeSizeUpdatedEvent(nodeId, newWidth, newHeight));
    }

    /// <summary>
    ///     Updates the text label shown on a node in memory.
    /// </summary>
    /// <param name="nodeId">The unique identifier of the node to relabel.</param>
    /// <param name="newLabel">The new label text shown on the node.</param>
    /// <remarks>
    ///     This method raises a <see cref="NodeLabelUpdated"/> event and applies it to the aggregate's state.
    ///     The label is updated in memory only and does not persist to the database
    ///     until the aggregate is saved through the appropriate command handler.
    /// </remarks>
    public void UpdateNodeLabel(Guid nodeId, string newLabel)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // Skip if the label is already what we asked for
        if (node.Label == newLabel)
            return;
        // The no-op check comes first. Sending a linked node its current label succeeds silently,
        // and any other label throws.
        if (node.ObjectSourceDataSetId.HasValue)
            throw new Exceptions.ObjectInstanceLabelReadOnlyException(Id, nodeId);

        ApplyNewEvent(CreateNodeLabelUpdatedEvent(nodeId, newLabel));
    }

    #region Node Properties and Markers

    /// <summary>
    ///     Adds a property to a node. Does nothing if the property is already present.
    /// </summary>
    public void AddPropertyToNode(Guid nodeId, Guid propertyId, int propertyTemplateId, string? value, string? additionalValue, List<CatalogPropertyDto>? catalogRowValues, List<OrgStructurePropertyDto>? orgStructValues, List<FileEntityViewModel>? fileEntities)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // Skip if the property is already on the node
        if (node.Properties != null && node.Properties.Any(p => p.PropertyId == propertyId))
            return;

        // Catalog row values are passed through CatalogPropertyValues.DiscardIncomplete before
        // they are recorded, so the event holds only what that filter keeps. A property id already
        // on the node is ignored silently.
        ApplyNewEvent(CreatePropertyAddedToNodeEvent(nodeId, propertyId, propertyTemplateId, value, additionalValue, CatalogPropertyValues.DiscardIncomplete(catalogRowValues), orgStructValues, fileEntities));
    }

    /// <summary>
    ///     Updates the value of a property on a node.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the property is not found on the node.</exception>
    public void UpdatePropertyValue(Guid nodeId, Guid propertyId, string? newValue, string? additionalValue, List<CatalogPropertyDto>? catalogRowValues, List<OrgStructurePropertyDto>? orgStructValues, List<FileEntityViewModel>? fileEntities)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var property = FindNodeOrFail(nodeId).Properties?.FirstOrDefault(p => p.PropertyId == propertyId);
        // Unlike add and remove, a property missing from the node throws here instead of being
        // ignored.
        if (property == null)
            throw new InvalidOperationException("Property not found on node.");

        // No unchanged-value check is made, so every call raises an event. A null additionalValue
        // or a null list clears that part of the property when the event is applied.
        ApplyNewEvent(CreatePropertyValueUpdatedEvent(nodeId, propertyId, newValue, additionalValue, CatalogPropertyValues.DiscardIncomplete(catalogRowValues), orgStructValues, fileEntities));
    }

    /// <summary>
    ///     Removes a property from a node. Does nothing if the property is not present.
    /// </summary>
    public void RemovePropertyFromNode(Guid nodeId, Guid propertyId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        var node = FindNodeOrFail(nodeId);
        // Skip if the property is not on the node
        if (node.Properties == null || node.Properties.All(p => p.PropertyId != propertyId))
            return;

        // The event is raised only when the property is present, so removing an absent property
        // leaves the stream unchanged.
        ApplyNewEvent(CreatePropertyRemovedFromNodeEvent(nodeId, propertyId));
    }

    /// <summary>
    ///     Adds a marker to a node.
    /// </summary>
    public void AddMarkerToNode(Guid nodeId, Shared.Constants.NotationElementMarkerType marker)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        FindNodeOrFail(nodeId);
        // Only the node's existence is checked. Every call raises an event, and the applier
        // appends the marker.
        ApplyNewEvent(CreateAddMarkerToNodeEvent(nodeId, marker));
    }

    /// <summary>
    ///     Removes a marker from a node.
    /// </summary>
    public void RemoveMarkerFromNode(Guid nodeId, Shared.Constants.NotationElementMarkerType marker)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        FindNodeOrFail(nodeId);
        // Every call raises an event, even when the node does not have the marker.
        ApplyNewEvent(CreateRemoveMarkerFromNodeEvent(nodeId, marker));
    }

    #endregion
    #region Connectors

    /// <summary>
    ///     Adds a new connector between two nodes, optionally with style, waypoints and markers.
    /// </summary>
    public void AddConnector(
        Guid connectorId,
        Guid fromNodeId,
        Guid toNodeId,
        WelveLia.Shared.Enums.ConnectionType type,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor,
        string? label = null,
        List<ConnectorWaypoint>? waypoints = null,
        List<WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType>? markers = null,
        string? color = null,
        int? fontSize = null,
        bool? fontBold = null,
        bool? fontItalic = null,
        bool? fontUnderline = null,
        bool? fontStrikethrough = null,
        double? labelPosition = null,
        string? edgeType = null,
        string? labelBackgroundColor = null,
        string? labelBorderColor = null,
        bool? labelBorderVisible = null,
        string? lineColor = null)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));
        if (fromNodeId == Guid.Empty) throw new ArgumentException("Source Node ID cannot be empty.", nameof(fromNodeId));
        if (toNodeId == Guid.Empty) throw new ArgumentException("Target Node ID cannot be empty.", nameof(toNodeId));
        // A connector from a node to itself is rejected with InvalidOperationException.
        // ReconnectConnector rejects the same case with ArgumentException.
        if (fromNodeId == toNodeId) throw new InvalidOperationException("Connector cannot connect a node to itself.");
        if (sourceAnchor is null) throw new ArgumentException("Source anchor cannot be null.", nameof(sourceAnchor));
        if (targetAnchor is null) throw new ArgumentException("Target anchor cannot be null.", nameof(targetAnchor));
        if (_connectors.Any(c => c.ConnectorId == connectorId)) throw new Exceptions.ConnectorAlreadyExistsException(Id, connectorId);

        // Both end nodes must exist on this map. This is checked only after all argument checks
        // have passed.
        FindNodeOrFail(fromNodeId);
        FindNodeOrFail(toNodeId);

        // The add event carries only ids, type, anchors and label. Style, waypoints and markers
        // follow as separate events, so one call can raise 1 + 1 + 1 + n events.
        ApplyNewEvent(CreateConnectorAddedEvent(connectorId, fromNodeId, toNodeId, type, sourceAnchor, targetAnchor, label));

        // Apply a style only when at least one style field was supplied
        if (color != null || fontSize.HasValue || fontBold.HasValue || fontItalic.HasValue || fontUnderline.HasValue || fontStrikethrough.HasValue
            || labelPosition.HasValue || edgeType != null || labelBackgroundColor != null || labelBorderColor != null || labelBorderVisible.HasValue || lineColor != null)
        {
            // Fields not supplied take the ConnectorStyle defaults. The connector was just created
            // with a default style, so there is nothing else to merge onto.
            var defaults = new ConnectorStyle();
            var style = new ConnectorStyle
            {
                Color = color ?? defaults.Color,
                FontSize = fontSize ?? defaults.FontSize,
                FontBold = fontBold ?? defaults.FontBold,
                FontItalic = fontItalic ?? defaults.FontItalic,
                FontUnderline = fontUnderline ?? defaults.FontUnderline,
                FontStrikethrough = fontStrikethrough ?? defaults.FontStrikethrough,
                LabelPosition = labelPosition ?? defaults.LabelPosition,
                EdgeType = edgeType ?? defaults.EdgeType,
                LabelBackgroundColor = labelBackgroundColor ?? defaults.LabelBackgroundColor,
                LabelBorderColor = labelBorderColor ?? defaults.LabelBorderColor,
                LabelBorderVisible = labelBorderVisible ?? defaults.LabelBorderVisible,
                LineColor = lineColor ?? defaults.LineColor
            };
            ApplyNewEvent(CreateConnectorStyleUpdatedEvent(connectorId, style));
        }

        // An empty or null waypoint list raises no event, and the connector keeps the empty route
        // set when it was added.
        if (waypoints != null && waypoints.Count > 0)
            ApplyNewEvent(CreateConnectorHandlesAndWaypointsUpdatedEvent(connectorId, waypoints, sourceAnchor, targetAnchor));

        if (markers != null)
        {
            // Each listed marker raises its own event, and the applier skips markers already
            // stored. The list [A, A, B] raises three events and stores [A, B].
            foreach (var marker in markers)
                ApplyNewEvent(CreateMarkerAddedToConnectorEvent(connectorId, marker));
        }
    }

    /// <summary>
    ///     Removes a connector from the map.
    /// </summary>
    public void RemoveConnector(Guid connectorId)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        FindConnectorOrFail(connectorId);
        ApplyNewEvent(CreateConnectorRemovedEvent(connectorId));
    }

    /// <summary>
    ///     Changes the type of a connector.
    /// </summary>
    public void ChangeConnectorType(Guid connectorId, WelveLia.Shared.Enums.ConnectionType newType)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        // Skip if the type is already what we asked for
        if (FindConnectorOrFail(connectorId).Type == newType)
            return;

        ApplyNewEvent(CreateConnectorTypeChangedEvent(connectorId, newType));
    }

    /// <summary>
    ///     Updates the style of a connector, merging the supplied fields onto the current style.
    /// </summary>
    public void UpdateConnectorStyle(
        Guid connectorId,
        string? color,
        int? fontSize,
        bool? fontBold,
        bool? fontItalic,
        bool? fontUnderline,
        bool? fontStrikethrough,
        double? labelPosition,
        string? edgeType = null,
        string? labelBackgroundColor = null,
        string? labelBorderColor = null,
        bool? labelBorderVisible = null,
        string? lineColor = null)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        // A connector without a style is merged onto a default ConnectorStyle.
        var current = FindConnectorOrFail(connectorId).Style ?? new ConnectorStyle();
        var newStyle = new ConnectorStyle
        {
            Color = color ?? current.Color,
            FontSize = fontSize ?? current.FontSize,
            FontBold = fontBold ?? current.FontBold,
            FontItalic = fontItalic ?? current.FontItalic,
            FontUnderline = fontUnderline ?? current.FontUnderline,
            FontStrikethrough = fontStrikethrough ?? current.FontStrikethrough,
            LabelPosition = labelPosition ?? current.LabelPosition,
            EdgeType = edgeType ?? current.EdgeType,
            LabelBackgroundColor = labelBackgroundColor ?? current.LabelBackgroundColor,
            LabelBorderColor = labelBorderColor ?? current.LabelBorderColor,
            LabelBorderVisible = labelBorderVisible ?? current.LabelBorderVisible,
            LineColor = lineColor ?? current.LineColor
        };

        // Skip if nothing actually changed
        if (newStyle == current)
            return;

        // The event holds the whole merged style. Because null means "keep", a style field cannot
        // be set back to null through this method.
        ApplyNewEvent(CreateConnectorStyleUpdatedEvent(connectorId, newStyle));
    }

    /// <summary>
    ///     Updates the label of a connector.
    /// </summary>
    public void UpdateConnectorLabel(Guid connectorId, string newLabel)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        // Skip if the label is already what we asked for
        if (FindConnectorOrFail(connectorId).Label == newLabel)
            return;

        ApplyNewEvent(CreateConnectorLabelUpdatedEvent(connectorId, newLabel));
    }

    /// <summary>
    ///     Adds a marker to a connector. Does nothing if the marker is already present.
    /// </summary>
    public void AddMarkerToConnector(Guid connectorId, WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType marker)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        var connector = FindConnectorOrFail(connectorId);
        // A marker already on the connector raises no event. The applier also ignores duplicates
        // during replay.
        if (connector.Markers != null && connector.Markers.Contains(marker))
            return;

        ApplyNewEvent(CreateMarkerAddedToConnectorEvent(connectorId, marker));
    }

    /// <summary>
    ///     Removes a marker from a connector. Does nothing if the marker is not present.
    /// </summary>
    public void RemoveMarkerFromConnector(Guid connectorId, WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType marker)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        var connector = FindConnectorOrFail(connectorId);
        if (connector.Markers == null || !connector.Markers.Contains(marker))
            return;

        ApplyNewEvent(CreateMarkerRemovedFromConnectorEvent(connectorId, marker));
    }

    /// <summary>
    ///     Adds a property to a connector. Does nothing if the property is already present.
    /// </summary>
    public void AddPropertyToConnector(Guid connectorId, Guid propertyId, int propertyTemplateId, string value)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        var connector = FindConnectorOrFail(connectorId);
        // A property id already on the connector is ignored silently, whatever its template or
        // value.
        if (connector.Properties != null && connector.Properties.Any(p => p.PropertyId == propertyId))
            return;

        ApplyNewEvent(CreatePropertyAddedToConnectorEvent(connectorId, propertyId, propertyTemplateId, value));
    }

    /// <summary>
    ///     Updates the value of a property on a connector.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the property is not found on the connector.</exception>
    public void UpdateConnectorPropertyValue(Guid connectorId, Guid propertyId, string newValue)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        var property = FindConnectorOrFail(connectorId).Properties?.FirstOrDefault(p => p.PropertyId == propertyId);
        // A missing property throws, while an unchanged value only skips the event.
        if (property == null)
            throw new InvalidOperationException("Property not found on connector.");
        // Skip if the value is unchanged
        if (property.Value == newValue)
            return;

        ApplyNewEvent(CreatePropertyValueUpdatedOnConnectorEvent(connectorId, propertyId, newValue));
    }

    /// <summary>
    ///     Removes a property from a connector. Does nothing if the property is not present.
    /// </summary>
    public void RemovePropertyFromConnector(Guid connectorId, Guid propertyId)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));

        var connector = FindConnectorOrFail(connectorId);
        if (connector.Properties == null || connector.Properties.All(p => p.PropertyId != propertyId))
            return;

        ApplyNewEvent(CreatePropertyRemovedFromConnectorEvent(connectorId, propertyId));
    }

    /// <summary>
    ///     Updates the waypoints and anchors of a connector.
    /// </summary>
    public void UpdateConnectorHandlesAndWaypoints(Guid connectorId, List<ConnectorWaypoint>? waypoints, ConnectorAnchor sourceAnchor, ConnectorAnchor targetAnchor)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));
        if (sourceAnchor is null) throw new ArgumentException(nameof(sourceAnchor));
        if (targetAnchor is null) throw new ArgumentException(nameof(targetAnchor));

        FindConnectorOrFail(connectorId);
        // A null waypoint list is recorded as an empty one, so the stored route is cleared, not
        // kept. Each call raises an event, even when nothing changed.
        ApplyNewEvent(CreateConnectorHandlesAndWaypointsUpdatedEvent(connectorId, waypoints ?? new List<ConnectorWaypoint>(), sourceAnchor, targetAnchor));
    }

    /// <summary>
    ///     Reconnects a connector to new source and target nodes.
    /// </summary>
    public void ReconnectConnector(Guid connectorId, Guid fromNodeId, Guid toNodeId, ConnectorAnchor sourceAnchor, ConnectorAnchor targetAnchor, List<ConnectorWaypoint> waypoints)
    {
        if (connectorId == Guid.Empty) throw new ArgumentException("Connector ID cannot be empty.", nameof(connectorId));
        if (fromNodeId == Guid.Empty) throw new ArgumentException("Source node ID cannot be empty.", nameof(fromNodeId));
        if (toNodeId == Guid.Empty) throw new ArgumentException("Target node ID cannot be empty.", nameof(toNodeId));
        if (fromNodeId == toNodeId) throw new ArgumentException("Connector source and target node cannot be the same.");
        if (sourceAnchor is null) throw new ArgumentException(nameof(sourceAnchor));
        if (targetAnchor is null) throw new ArgumentException(nameof(targetAnchor));

        FindConnectorOrFail(connectorId);
        FindNodeOrFail(fromNodeId);
        FindNodeOrFail(toNodeId);

        // The waypoints are recorded as given. The applier keeps the old route only when this list
        // is null.
        ApplyNewEvent(CreateConnectorReconnectedEvent(connectorId, fromNodeId, toNodeId, sourceAnchor, targetAnchor, waypoints));
    }

    #endregion
    #region Map Links

    /// <summary>
    ///     Links a node to a nested child map, replacing any existing nested or referenced map.
    /// </summary>
    public void LinkNodeToNestedMap(Guid nodeId, Guid childMapId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        if (childMapId == Guid.Empty) throw new ArgumentException("Child Map ID cannot be empty.", nameof(childMapId));

        var node = FindNodeOrFail(nodeId);
        // Only node types listed in CanHaveChildProcesses may hold a nested map.
        if (!Shared.Constants.NotationElements.NotationsElements.CanHaveChildProcesses.Contains(node.Type))
            throw new Exceptions.InvalidNodeTypeForLinkingException(Id, nodeId, node.Type);

        // Already linked to this map: record the link again without unlinking first
        if (node.NestedMapId == childMapId)
        {
            // A repeated link raises NestedMapLinked again without an unlink, so the stream can
            // hold the same link more than once, and Version still advances.
            ApplyNewEvent(CreateNestedMapLinkedEvent(nodeId, childMapId));
            return;
        }

        // Both unlinks are raised before the new link, so replay clears the old nested or
        // referenced map first. After this call the node holds only the new nested map.
        if (node.NestedMapId.HasValue)
            ApplyNewEvent(CreateNestedMapUnlinkedEvent(nodeId));
        if (node.ReferencedMapId.HasValue)
            ApplyNewEvent(CreateMapUnreferencedEvent(nodeId));

        ApplyNewEvent(CreateNestedMapLinkedEvent(nodeId, childMapId));
    }

    /// <summary>
    ///     Removes the nested map link from a node.
    /// </summary>
    public void UnlinkNestedMap(Guid nodeId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        // Unlinking a node that has no nested map throws NodeNotLinkedException. It is not
        // ignored.
        if (!FindNodeOrFail(nodeId).NestedMapId.HasValue)
            throw new Exceptions.NodeNotLinkedException(Id, nodeId);

        ApplyNewEvent(CreateNestedMapUnlinkedEvent(nodeId));
    }

    /// <summary>
    ///     Makes a node reference another map, replacing any existing nested or referenced map.
    /// </summary>
    public void ReferenceMap(Guid nodeId, Guid sourceMapId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        if (sourceMapId == Guid.Empty) throw new ArgumentException("Source Map ID cannot be empty.", nameof(sourceMapId));

        var node = FindNodeOrFail(nodeId);
        // The allowed types come from CanAttachReference, a different set from the one used for
        // nested maps.
        if (!Shared.Constants.NotationElements.NotationsElements.CanAttachReference.Contains(node.Type))
            throw new Exceptions.InvalidNodeTypeForReferencingException(Id, nodeId, node.Type);

        // Skip if already referencing this map
        if (node.ReferencedMapId == sourceMapId)
            return;

        // As with nested links, an existing nested map or reference is cleared before the new
        // reference is recorded. Re-referencing the same map raises nothing.
        if (node.NestedMapId.HasValue)
            ApplyNewEvent(CreateNestedMapUnlinkedEvent(nodeId));
        if (node.ReferencedMapId.HasValue)
            ApplyNewEvent(CreateMapUnreferencedEvent(nodeId));

        ApplyNewEvent(CreateMapReferencedEvent(nodeId, sourceMapId));
    }

    /// <summary>
    ///     Removes the map reference from a node.
    /// </summary>
    public void UnreferenceMap(Guid nodeId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        // A node without a reference throws the same NodeNotLinkedException as the nested-map
        // case.
        if (!FindNodeOrFail(nodeId).ReferencedMapId.HasValue)
            throw new Exceptions.NodeNotLinkedException(Id, nodeId);

        ApplyNewEvent(CreateMapUnreferencedEvent(nodeId));
    }

    #endregion
    #region Object Sources

    /// <summary>
    ///     Links a node to a row of an object source data set.
    /// </summary>
    public void LinkObjectSource(Guid nodeId, Guid dataSetId, string rowKey)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        if (dataSetId == Guid.Empty) throw new ArgumentException("Data set ID cannot be empty.", nameof(dataSetId));
        if (string.IsNullOrWhiteSpace(rowKey)) throw new ArgumentException("Row key cannot be empty.", nameof(rowKey));

        var node = FindNodeOrFail(nodeId);
        // Skip if already linked to the same row
        if (node.ObjectSourceDataSetId == dataSetId && node.ObjectSourceRowKey == rowKey)
            return;

        // Linking to a different row replaces the data set and row key directly, with no unlink
        // event. While a link exists, label and type changes are rejected.
        ApplyNewEvent(CreateNodeLinkedToObjectSourceEvent(nodeId, dataSetId, rowKey));
    }

    /// <summary>
    ///     Removes the object source link from a node.
    /// </summary>
    public void UnlinkObjectSource(Guid nodeId)
    {
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);

        // Unlinking a node that has no object source throws. It is not ignored.
        if (!FindNodeOrFail(nodeId).ObjectSourceDataSetId.HasValue)
            throw new Exceptions.NodeNotLinkedToObjectSourceException(Id, nodeId);

        ApplyNewEvent(CreateNodeUnlinkedFromObjectSourceEvent(nodeId));
    }

    #endregion
    #region Callouts

    /// <summary>
    ///     Adds a new callout attached to a node.
    /// </summary>
    public void AddCallout(
        Guid calloutId,
        Guid nodeId,
        double x,
        double y,
        double width,
        double height,
        string? value = null,
        Guid? groupId = null,
        bool? showNumber = null,
        bool? showName = null,
        bool? showTime = null,
        List<int>? propertyTemplateIds = null,
        string? textColor = null,
        int? fontSize = null,
        bool? fontBold = null,
        bool? fontItalic = null,
        bool? fontUnderline = null,
        bool? fontStrikethrough = null)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));
        if (nodeId == Guid.Empty) throw new Exceptions.InvalidNodeIdException(Id, nodeId);
        // A duplicate callout id throws ArgumentException, not a dedicated domain exception.
        if (_callouts.Any(c => c.CalloutId == calloutId))
            throw new ArgumentException("Callout with this ID already exists.", nameof(calloutId));

        // The target node must exist, and its id is stored on the callout. Position is not
        // range-checked.
        FindNodeOrFail(nodeId);

        // Both minimums are inclusive and do not depend on the node's size.
        var (minWidth, minHeight) = Shared.Constants.DefaultShapeSettings.GetMinimalCalloutSize();
        if (width < minWidth)
            throw new ArgumentException($"Width must be greater than or equal to {minWidth}.", nameof(width));
        if (height < minHeight)
            throw new ArgumentException($"Height must be greater than or equal to {minHeight}.", nameof(height));

        // A null value is stored as an empty string and the show flags default to false. Style
        // fields stay null, unlike node styles, which get defaults when applied.
        ApplyNewEvent(CreateCalloutAddedEvent(calloutId, nodeId, x, y, width, height, value ?? string.Empty, groupId, showNumber ?? false, showName ?? false, showTime ?? false, propertyTemplateIds, textColor, fontSize, fontBold, fontItalic, fontUnderline, fontStrikethrough));
    }

    /// <summary>
    ///     Attaches a property template to a callout.
    /// </summary>
    public void AttachPropertyTemplateToCallout(Guid calloutId, int propertyTemplateId)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));
        // Template ids must be positive, so zero and negative values are rejected.
        if (propertyTemplateId <= 0) throw new ArgumentException("PropertyTemplate ID must be positive.", nameof(propertyTemplateId));

        var callout = FindCalloutOrFail(calloutId);
        // Attaching a template twice throws. This differs from node properties, where a duplicate
        // is ignored.
        if (callout.PropertyTemplateIds != null && callout.PropertyTemplateIds.Contains(propertyTemplateId))
            throw new ArgumentException("PropertyTemplate already attached to this callout.", nameof(propertyTemplateId));

        ApplyNewEvent(CreatePropertyTemplateAttachedToCalloutEvent(calloutId, propertyTemplateId));
    }

    /// <summary>
    ///     Detaches a property template from a callout.
    /// </summary>
    public void DetachPropertyTemplateFromCallout(Guid calloutId, int propertyTemplateId)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));
        if (propertyTemplateId <= 0) throw new ArgumentException("PropertyTemplate ID must be positive.", nameof(propertyTemplateId));

        var callout = FindCalloutOrFail(calloutId);
        // Detaching a template that is not attached throws.
        if (callout.PropertyTemplateIds == null || !callout.PropertyTemplateIds.Contains(propertyTemplateId))
            throw new ArgumentException("PropertyTemplate not attached to this callout.", nameof(propertyTemplateId));

        ApplyNewEvent(CreatePropertyTemplateDetachedFromCalloutEvent(calloutId, propertyTemplateId));
    }

    /// <summary>
    ///     Removes a callout from the map.
    /// </summary>
    public void RemoveCallout(Guid calloutId)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));

        FindCalloutOrFail(calloutId);
        ApplyNewEvent(CreateCalloutRemovedEvent(calloutId));
    }

    /// <summary>
    ///     Moves a callout to a new position.
    /// </summary>
    public void MoveCallout(Guid calloutId, double newX, double newY, Guid? newGroupId = null)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));

        var callout = FindCalloutOrFail(calloutId);
        // Skip if position and group membership are unchanged
        if (callout.X == newX && callout.Y == newY && callout.GroupId == newGroupId)
            return;

        // The group is replaced, so a move without newGroupId takes the callout out of its group.
        ApplyNewEvent(CreateCalloutMovedEvent(calloutId, newX, newY, newGroupId));
    }

    /// <summary>
    ///     Updates the size of a callout.
    /// </summary>
    public void UpdateCalloutSize(Guid calloutId, double newWidth, double newHeight)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));

        // The size is checked before the callout is looked up. An undersized request for a missing
        // callout reports the size error.
        var (minWidth, minHeight) = Shared.Constants.DefaultShapeSettings.GetMinimalCalloutSize();
        if (newWidth < minWidth)
            throw new ArgumentException($"Width must be greater than or equal to {minWidth}.", nameof(newWidth));
        if (newHeight < minHeight)
            throw new ArgumentException($"Height must be greater than or equal to {minHeight}.", nameof(newHeight));

        var callout = FindCalloutOrFail(calloutId);
        // Skip if dimensions are unchanged
        if (callout.Width == newWidth && callout.Height == newHeight)
            return;

        // Exact equality is used here, with no tolerance as in node resizing.
        ApplyNewEvent(CreateCalloutSizeUpdatedEvent(calloutId, newWidth, newHeight));
    }

    /// <summary>
    ///     Updates the text value of a callout.
    /// </summary>
    public void UpdateCalloutValue(Guid calloutId, string newValue)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));

        // Skip if the value is unchanged
        if (FindCalloutOrFail(calloutId).Value == newValue)
            return;

        ApplyNewEvent(CreateCalloutValueUpdatedEvent(calloutId, newValue));
    }

    /// <summary>
    ///     Updates the text style of a callout.
    /// </summary>
    public void UpdateCalloutStyle(Guid calloutId, string? textColor, int? fontSize, bool? fontBold, bool? fontItalic, bool? fontUnderline, bool? fontStrikethrough)
    {
        if (calloutId == Guid.Empty) throw new ArgumentException("Callout ID cannot be empty.", nameof(calloutId));

        var callout = FindCalloutOrFail(calloutId);
        // Skip if nothing actually changed
        if (callout.TextColor == textColor
            && callout.FontSize == fontSize
            && callout.FontBold == fontBold
            && callout.FontItalic == fontItalic
            && callout.FontUnderline == fontUnderline
            && callout.FontStrikethrough == fontStrikethrough)
            return;

        // The unchanged check compares the raw arguments, nulls included, while the applier treats
        // a null field as "keep the current value".
        ApplyNewEvent(CreateCalloutStyleUpdatedEvent(calloutId, textColor, fontSize, fontBold, fontItalic, fontUnderline, fontStrikethrough));
    }

    #endregion
    #endregion

    #region Event Factories

    private DomainEvent CreateMapCreatedEvent(
        Guid aggregateId,
        string title,
        string notation,
        byte level,
        Guid branchId,
        string? notationVariant = null)
    {
        // Only this factory sets EventId and Timestamp here, and it takes AggregateId from its
        // argument because Id is still empty. Version and UserId are stamped later by
        // ApplyNewEvent.
        return new MapCreated(title, notation, level, notationVariant)
        {
            AggregateId = aggregateId,
            BranchId = branchId,
            EventId = Guid.NewGuid(),
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    ///     Creates a NodeAddedToMap domain event.
    /// </summary>
    private DomainEvent CreateNodeAddedEvent(
        Guid nodeId,
        double x,
        double y,
        double width,
        double height,
        string type,
        Guid? groupId,
        string? label,
        string? textColor,
        string? fillColor,
        bool? borderDashed,
        string? borderColor,
        int? fontSize,
        bool? fontBold,
        bool? fontItalic,
        bool? fontUnderline,
        bool? fontStrikethrough,
        Guid? nestedMapId,
        Guid? referencedMapId,
        List<Shared.Constants.NotationElementMarkerType>? markers,
        Shared.Enums.LabelPlacementType? labelPlacement = null,
        Guid? objectSourceDataSetId = null,
        string? objectSourceRowKey = null)
    {
        // Events take the aggregate's Id and CurrentBranchId at the moment they are built. Version
        // and UserId are added by ApplyNewEvent.
        return new NodeAddedToMap(nodeId, x, y, width, height, type, groupId, label, textColor, fillColor, borderDashed, borderColor, fontSize, fontBold, fontItalic, fontUnderline, fontStrikethrough, nestedMapId, referencedMapId, markers, labelPlacement, objectSourceDataSetId, objectSourceRowKey)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeMovedOnMap domain event.
    /// </summary>
    private DomainEvent CreateNodeMovedEvent(Guid nodeId, double newX, double newY, Guid? groupId)
    {
        return new NodeMovedOnMap(nodeId, newX, newY, groupId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeRemovedFromMap domain event.
    /// </summary>
    private DomainEvent CreateNodeRemovedEvent(Guid nodeId)
    {
        return new NodeRemovedFromMap(nodeId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeTypeChanged domain event.
    /// </summary>
    private DomainEvent CreateNodeTypeChangedEvent(Guid nodeId, string newNodeType)
    {
        return new NodeTypeChanged(nodeId, newNodeType)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeStyleUpdated domain event.
    /// </summary>
    private DomainEvent CreateNodeStyleUpdatedEvent(Guid nodeId, NodeStyle newStyle)
    {
        return new NodeStyleUpdated(nodeId, newStyle)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeSizeUpdated domain event.
    /// </summary>
    private DomainEvent CreateNodeSizeUpdatedEvent(Guid nodeId, double newWidth, double newHeight)
    {
        return new NodeSizeUpdated(nodeId, newWidth, newHeight)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a NodeLabelUpdated domain event.
    /// </summary>
    private DomainEvent CreateNodeLabelUpdatedEvent(Guid nodeId, string newLabel)
    {
        return new NodeLabelUpdated(nodeId, newLabel)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a PropertyAddedToNode domain event.
    /// </summary>
    private DomainEvent CreatePropertyAddedToNodeEvent(Guid nodeId, Guid propertyId, int propertyTemplateId, string? value, string? additionalValue, List<CatalogPropertyDto>? catalogRowValues, List<OrgStructurePropertyDto>? orgStructValues, List<FileEntityViewModel>? fileEntities)
    {
        return new PropertyAddedToNode(nodeId, propertyId, propertyTemplateId, value, additionalValue, catalogRowValues, orgStructValues, fileEntities)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    /// <summary>
    ///     Creates a PropertyValueUpdatedOnNode domain event.
    /// </summary>
    private DomainEvent CreatePropertyValueUpdatedEvent(Guid nodeId, Guid propertyId, string? newValue, string? additionalValue, List<CatalogPropertyDto>? catalogRowValues, List<OrgStructurePropertyDto>? orgStructValues, List<FileEntityViewModel>? fileEntities)
    {
        return new PropertyValueUpdatedOnNode(nodeId, propertyId, newValue, additionalValue, catalogRowValues, orgStructValues, fileEntities)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }
    /// <summary>
    ///     Creates a PropertyRemovedFromNode domain event.
    /// </summary>
    private DomainEvent CreatePropertyRemovedFromNodeEvent(Guid nodeId, Guid propertyId)
    {
        return new PropertyRemovedFromNode(nodeId, propertyId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateAddMarkerToNodeEvent(Guid nodeId, Shared.Constants.NotationElementMarkerType marker)
    {
        return new MarkerAddedToNode(nodeId, marker)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateRemoveMarkerFromNodeEvent(Guid nodeId, Shared.Constants.NotationElementMarkerType marker)
    {
        return new MarkerRemovedFromNode(nodeId, marker)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateConnectorAddedEvent(
        Guid connectorId,
        Guid fromNodeId,
        Guid toNodeId,
        WelveLia.Shared.Enums.ConnectionType type,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor,
        string? label = null)
    {
        // Only the connector's core data is recorded here. Its style, waypoints and markers are
        // recorded as separate events.
        return new ConnectorAddedToMap(connectorId, fromNodeId, toNodeId, type, sourceAnchor, targetAnchor, label) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateConnectorTypeChangedEvent(Guid connectorId, WelveLia.Shared.Enums.ConnectionType newType)
    {
        return new ConnectorTypeChanged(connectorId, newType) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateConnectorStyleUpdatedEvent(Guid connectorId, ConnectorStyle newStyle)
    {
        return new ConnectorStyleUpdated(connectorId, newStyle) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateConnectorLabelUpdatedEvent(Guid connectorId, string newLabel)
    {
        return new ConnectorLabelUpdated(connectorId, newLabel) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateMarkerAddedToConnectorEvent(Guid connectorId, WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType marker)
    {
        return new MarkerAddedToConnector(connectorId, marker) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateMarkerRemovedFromConnectorEvent(Guid connectorId, WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType marker)
    {
        return new MarkerRemovedFromConnector(connectorId, marker) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateConnectorHandlesAndWaypointsUpdatedEvent(Guid connectorId, List<ConnectorWaypoint> waypoints, ConnectorAnchor sourceAnchor, ConnectorAnchor targetAnchor)
    {
        return new ConnectorHandlesAndWaypointsUpdated(connectorId, waypoints, sourceAnchor, targetAnchor) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    /// <summary>
    ///     Creates a ConnectorReconnected domain event.
    /// </summary>
    private DomainEvent CreateConnectorReconnectedEvent(
        Guid connectorId,
        Guid fromNodeId,
        Guid toNodeId,
        ConnectorAnchor sourceAnchor,
        ConnectorAnchor targetAnchor,
        List<ConnectorWaypoint> waypoints)
    {
        return new ConnectorReconnected(connectorId, fromNodeId, toNodeId, sourceAnchor, targetAnchor, waypoints) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreatePropertyAddedToConnectorEvent(Guid connectorId, Guid propertyId, int propertyTemplateId, string value)
    {
        return new PropertyAddedToConnector(connectorId, propertyId, propertyTemplateId, value) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreatePropertyValueUpdatedOnConnectorEvent(Guid connectorId, Guid propertyId, string newValue)
    {
        return new PropertyValueUpdatedOnConnector(connectorId, propertyId, newValue) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreatePropertyRemovedFromConnectorEvent(Guid connectorId, Guid propertyId)
    {
        return new PropertyRemovedFromConnector(connectorId, propertyId) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateConnectorRemovedEvent(Guid connectorId)
    {
        return new ConnectorRemovedFromMap(connectorId) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateNestedMapLinkedEvent(Guid nodeId, Guid childMapId)
    {
        return new NestedMapLinked(nodeId, childMapId) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateNestedMapUnlinkedEvent(Guid nodeId)
    {
        // The node is read before the unlink is applied, so the event records which map was
        // detached. A missing node yields a null map id, not an exception.
        var node = _nodes.FirstOrDefault(n => n.NodeId == nodeId);
        return new NestedMapUnlinked(nodeId, node?.NestedMapId) { AggregateId = Id, BranchId = CurrentBranchId };
    }

    private DomainEvent CreateMapReferencedEvent(Guid nodeId, Guid sourceMapId)
    {
        return new MapReferenced(nodeId, sourceMapId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateMapUnreferencedEvent(Guid nodeId)
    {
        return new MapUnreferenced(nodeId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateNodeLinkedToObjectSourceEvent(Guid nodeId, Guid dataSetId, string rowKey)
    {
        return new NodeLinkedToObjectSource(nodeId, dataSetId, rowKey)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateNodeUnlinkedFromObjectSourceEvent(Guid nodeId)
    {
        return new NodeUnlinkedFromObjectSource(nodeId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutAddedEvent(
        Guid calloutId,
        Guid nodeId,
        double x,
        double y,
        double width,
        double height,
        string? value,
        Guid? groupId,
        bool showNumber,
        bool showName,
        bool showTime,
        List<int>? propertyTemplateIds,
        string? textColor = null,
        int? fontSize = null,
        bool? fontBold = null,
        bool? fontItalic = null,
        bool? fontUnderline = null,
        bool? fontStrikethrough = null)
    {
        return new Events.Callouts.CalloutAddedToMap
            {
                CalloutId = calloutId, NodeId = nodeId, X = x, Y = y, Width = width, Height = height,
                Value = value, GroupId = groupId, ShowNumber = showNumber, ShowName = showName, ShowTime = showTime,
                PropertyTemplateIds = propertyTemplateIds,
                TextColor = textColor, FontSize = fontSize, FontBold = fontBold, FontItalic = fontItalic,
                FontUnderline = fontUnderline, FontStrikethrough = fontStrikethrough,
                AggregateId = Id, BranchId = CurrentBranchId
            };
    }

    private DomainEvent CreatePropertyTemplateAttachedToCalloutEvent(Guid calloutId, int propertyTemplateId)
    {
        return new Events.Callouts.PropertyTemplateAttachedToCallout(calloutId, propertyTemplateId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreatePropertyTemplateDetachedFromCalloutEvent(Guid calloutId, int propertyTemplateId)
    {
        return new Events.Callouts.PropertyTemplateDetachedFromCallout(calloutId, propertyTemplateId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutRemovedEvent(Guid calloutId)
    {
        return new Events.Callouts.CalloutRemovedFromMap(calloutId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutMovedEvent(Guid calloutId, double newX, double newY, Guid? newGroupId)
    {
        return new Events.Callouts.CalloutMovedOnMap(calloutId, newX, newY, newGroupId)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutSizeUpdatedEvent(Guid calloutId, double newWidth, double newHeight)
    {
        return new Events.Callouts.CalloutSizeUpdatedOnMap(calloutId, newWidth, newHeight)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutValueUpdatedEvent(Guid calloutId, string newValue)
    {
        return new Events.Callouts.CalloutValueUpdatedOnMap(calloutId, newValue)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }

    private DomainEvent CreateCalloutStyleUpdatedEvent(Guid calloutId, string? textColor, int? fontSize, bool? fontBold, bool? fontItalic, bool? fontUnderline, bool? fontStrikethrough)
    {
        return new Events.Callouts.CalloutStyleUpdatedOnMap(calloutId, textColor, fontSize, fontBold, fontItalic, fontUnderline, fontStrikethrough)
        {
            AggregateId = Id,
            BranchId = CurrentBranchId
        };
    }
    #endregion
    #endregion
}
