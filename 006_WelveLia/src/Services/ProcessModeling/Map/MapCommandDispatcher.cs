/*
 * Applies one map-editing command at a time to a MapAggregate by matching the command's concrete
 * type and calling the matching aggregate method with the command's fields. Before the aggregate
 * changes, some branches run checks: FullAccess on another map through the access evaluation
 * service (bypassed when skipAccessChecks is set), per-template edit permission through the
 * PropertyAccessEvaluationContext passed in, property value and org-structure shape validation,
 * object-source row existence, and notation rules for referenced maps. Nested-map links are also
 * written straight to the BusinessKit MapLinkEdges table with raw SQL. Inserts use ON CONFLICT on
 * ChildMapId among non-deleted rows, which targets a unique index, so a child map has at most one
 * live parent edge; unlinking sets IsDeleted instead of removing rows. Style values left null on
 * add commands fall back to NotationStylesContext defaults, and unknown command types are logged
 * and rejected.
 */
namespace WelveLia.Services.ProcessModeling.Map;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Calloout;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Commands.Map.NestedMap;
using WelveLia.Application.Commands.Map.ObjectSource;
using WelveLia.Application.Commands.Map.ReferencedMap;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Infrastructure.Localization;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;

/// <summary>
/// Диспетчер команд карты: диспатчит BaseMapCommand к соответствующим методам MapAggregate.
/// </summary>
public sealed class MapCommandDispatcher
{
    #region Private fields

    /// <summary>
    /// Used both for LINQ reads (Maps, MapLinkEdges, PropertyTemplates, BaseTypes) and for raw SQL
    /// against MapLinkEdges; it is also handed to each PropertyAccessEvaluationContext this class
    /// creates.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    /// <summary>
    /// Answers the map-level FullAccess questions for nested and referenced maps and is shared with
    /// the property access contexts.
    /// </summary>
    private readonly IAccessEvaluationService _accessEvaluationService;
    /// <summary>
    /// Used only by UpdatePropertyValueToNodeMapCommand, to refresh org-structure and catalog
    /// values before they are stored.
    /// </summary>
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    /// <summary>
    /// Used only by EnsureObjectSourceRowExistsAsync to ask whether a data set contains a given row
    /// key.
    /// </summary>
    private readonly IObjectRepositoryService _objectRepositoryService;
    /// <summary>
    /// Used only to build the localized ObjectSourceRowNotFound message of the 409 raised for a
    /// missing object-source row.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<MapCommandDispatcher> _logger;

    #endregion

    #region Constructors

    public MapCommandDispatcher(
        PSDatabaseContext dbContext,
        IAccessEvaluationService accessEvaluationService,
        IDataSetQueryFacade dataSetQueryFacade,
        IObjectRepositoryService objectRepositoryService,
        IStringLocalizer<SharedResource> localizer,
        ILogger<MapCommandDispatcher> logger)
    {
        _dbContext = dbContext;
        _accessEvaluationService = accessEvaluationService;
        _dataSetQueryFacade = dataSetQueryFacade;
        _objectRepositoryService = objectRepositoryService;
        _localizer = localizer;
        _logger = logger;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Прикладная проверка существования строки в источнике объекта: Ошибка 409.
    /// Страж покрывает и путь через команду AddNode, и прямое ObjectSourceDataSetId на AddNodeRequest.
    /// </summary>
    private async Task EnsureObjectSourceRowExistsAsync(Guid dataSetId, string rowKey, CancellationToken ct)
    {
        // A null row key is looked up as an empty string instead of being skipped, so the
        // repository decides whether that key counts as present; any answer other than true leads
        // to the warning and the conflict below.
        var exists = await _objectRepositoryService.RowExistsAsync(dataSetId, rowKey ?? string.Empty, ct);
        if (exists) return;

        _logger.LogWarning(
            "Object instance rejected: row {RowKey} is missing in data set {DataSetId}",
            rowKey,
            dataSetId);
        // ConflictException maps to 409, so a caller can tell a missing source row apart from an
        // access denial or a bad request.
        throw new ConflictException(_localizer["ObjectSourceRowNotFound"]);
    }

    /// <summary>
    /// DispatchAsync receives this context as a parameter and calls IsAllowedToEdit with a property
    /// template id before properties carried by a command are added or updated. It is bound to the
    /// user and to the whole command collection, not to a single command.
    /// </summary>
    internal PropertyAccessEvaluationContext CreatePropertyAccessContext(UserDto user, ICollection<BaseMapCommand> commands)
        => new PropertyAccessEvaluationContext(user, commands, _dbContext, _accessEvaluationService);

    /// <summary>
    /// Exceptions from any check propagate unchanged to the caller. skipAccessChecks bypasses only
    /// the CanHaveAccessAsync checks on other maps; IsAllowedToEdit checks on property templates
    /// still run during replay.
    /// </summary>
    internal async Task DispatchAsync(
        UserDto user,
        MapAggregate map,
        BaseMapCommand command,
        NotationStylesContext notationStyles,
        PropertyWithDefaultValueContext propertyWithDefaultValueContext,
        PropertyAccessEvaluationContext propertyAccessEvaluationContext,
        CancellationToken ct,
        bool skipAccessChecks = false)
    {
        switch (command)
        {
            case AddNodeMapCommand c:
                // A node that nests another map needs FullAccess on that child map and a reserved
                // MapLinkEdge before the node is added to the aggregate.
                if (c.NestedMapId is not null)
                {
                    // When the command stream is replayed (e.g. on branch creation) the access check is skipped.
                    if (!skipAccessChecks)
                    {
                        // The single-element id array asks about exactly one map: the child map
                        // the new node will nest.
                        var hasNestedAccess = await _accessEvaluationService.CanHaveAccessAsync(
                            user,
                            AccessRuleResourceType.Map,
                            AccessRole.FullAccess,
                            new[] { c.NestedMapId.Value },
                            ct);

                        if (!hasNestedAccess)
                        {
                            _logger.LogWarning("AddNodeMapCommand: Access denied for NestedMapId={ChildMapId}", c.NestedMapId.Value);
                            throw new AccessDeniedException();
                        }
                    }

                    // Pre-create MapLinkEdge to hide from child map's Input Links immediately
                    var preEdgeId = Guid.NewGuid();
                    // Parameters bind positionally: @p0 new edge id, @p1 this map as parent, @p2
                    // child map, @p3 current branch, @p4 timestamp. If a live edge for the child
                    // already exists, the insert is skipped and the call returns 0 rows.
                    var insertedCount = await _dbContext.Database.ExecuteSqlRawAsync(
                        @"INSERT INTO ""BusinessKit"".""MapLinkEdges"" (""Id"", ""ParentMapId"", ""ChildMapId"", ""BranchId"", ""LastUpdatedAt"", ""IsDeleted"")
                          VALUES (@p0, @p1, @p2, @p3, @p4, false)
                          ON CONFLICT (""ChildMapId"") WHERE ""IsDeleted"" = false DO NOTHING",
                        new object[] { preEdgeId, map.Id, c.NestedMapId.Value, map.CurrentBranchId, DateTimeOffset.UtcNow }, ct);

                    // Guard: ExecuteSqlRawAsync returns 0 if ON CONFLICT DO NOTHING ignored the insert
                    if (insertedCount == 0)
                    {
                        // After a skipped insert the live edge for the child is read back. It is
                        // accepted only when it belongs to this map; a null result or any other
                        // parent rejects the command. Example: map A already nests child C, and
                        // map B adds a node nesting C, so the insert returns 0, the edge's
                        // ParentMapId is A, not B, and a ConflictException is raised.
                        var existingEdgeQuery = _dbContext.MapLinkEdges;
                        var existingEdge = await existingEdgeQuery
                            .FirstOrDefaultAsync(e => e.ChildMapId == c.NestedMapId.Value && !e.IsDeleted, ct);

                        if (existingEdge is null || existingEdge.ParentMapId != map.Id)
                        {
                            _logger.LogWarning("AddNodeMapCommand rejected: ChildMapId={ChildMapId} is already linked as nested map",
                                c.NestedMapId.Value);
                            throw new ConflictException($"Map '{c.NestedMapId.Value}' is already linked as a nested map and cannot be linked again.");
                        }
                    }
                }

                // The toolbar "Add object" is the canonical path, but AddNodeRequest also exposes
                // ObjectSourceDataSetId/RowKey directly — so we guard inside the command.
                if (c.ObjectSourceDataSetId is { } guardedDataSetId)
                {
                    // Runs whenever the command names a data set, whether or not a row key was
                    // given; a null key reaches the helper and is looked up as an empty string.
                    await EnsureObjectSourceRowExistsAsync(guardedDataSetId, c.ObjectSourceRowKey!, ct);
                }

                // Each style argument uses the command's value when it is non-null and otherwise
                // the notation default for the node type. If the notation has no styles for that
                // type, addNotation is null and the argument stays null. Example: FillColor null
                // on the command takes the notation's FillColor; FillColor set on the command
                // wins.
                var addNotation = notationStyles.GetNodeStyles(c.Type);
                map.AddNode(
                    c.NodeId,
                    c.X,
                    c.Y,
                    c.Width,
                    c.Height,
                    c.Type,
                    c.GroupId,
                    c.Label,
                    c.TextColor ?? addNotation?.TextColor,
                    c.FillColor ?? addNotation?.FillColor,
                    c.BorderDashed ?? addNotation?.BorderDashed,
                    c.BorderColor ?? addNotation?.BorderColor,
                    c.FontSize ?? addNotation?.FontSize,
                    c.FontBold ?? addNotation?.FontBold,
                    c.FontItalic ?? addNotation?.FontItalic,
                    c.FontUnderline ?? addNotation?.FontUnderline,
                    c.FontStrikethrough ?? addNotation?.FontStrikethrough,
                    c.Markers,
                    c.NestedMapId,
                    c.ReferencedMapId,
                    c.LabelPlacement,
                    c.ObjectSourceDataSetId,
                    c.ObjectSourceRowKey);

                // Add inline properties if any (when creating via object form)
                if (c.Properties is { Count: > 0 })
                {
                    // Every template is checked before any property is attached, so one denied
                    // template aborts the command before any of its properties is added; the node
                    // itself was already added by the call above.
                    foreach (var prop in c.Properties)
                    {
                        if (!await propertyAccessEvaluationContext.IsAllowedToEdit(prop.PropertyTemplateId)) throw new AccessDeniedException();
                    }

                    foreach (var prop in c.Properties)
                    {
                        // A PropertyId of Guid.Empty gets a fresh id, a null Value is stored as an
                        // empty string, null catalog rows are filtered out, and null collections
                        // become empty lists.
                        map.AddPropertyToNode(
                            c.NodeId,
                            prop.PropertyId != Guid.Empty ? prop.PropertyId : Guid.NewGuid(),
                            prop.PropertyTemplateId,
                            prop.Value ?? string.Empty,
                            prop.AdditionalValue,
                            prop.CatalogRowValues?.Where(x => x != null).ToList() ?? new(),
                            prop.OrgStructValues ?? new(),
                            prop.FileEntities ?? new());
                    }
                }
                else
                {
                    // Auto-add default properties from BaseType with IsDefaultValue on node element types
                    var defaultProperties = await propertyWithDefaultValueContext.GetElementDefaultPropertyTemplates(c.Type);

                    // Used only when the command carries no properties: each default template for
                    // the node type becomes a new property with a fresh id, the default value, no
                    // additional value and empty collections. No IsAllowedToEdit check is made for
                    // these.
                    foreach (var (templateId, defaultValue) in defaultProperties)
                    {
                        map.AddPropertyToNode(
                            c.NodeId,
                            Guid.NewGuid(),
                            templateId,
                            defaultValue,
                            null,
                            new(),
                            new(),
                            new());
                    }
                }

                break;

            case MoveNodeMapCommand c:
                // The new group id is passed with the coordinates, so a move can also regroup the
                // node.
                map.MoveNode(c.NodeId, c.NewX, c.NewY, c.NewGroupId);
                break;

            case RemoveNodeMapCommand c:
                // Soft-delete MapLinkEdge in the DB right away so that a deleted nested-map edge
                // is not returned to the child map's Input Links.
                await SoftDeleteNestedMapEdgeAsync(map, c.NodeId, ct);
                // RemoveNode must come after the edge soft-delete, because the helper finds the
                // child map id through the node that is still in map.Nodes; once the node is
                // removed, no edge would be found.
                map.RemoveNode(c.NodeId);
                break;

            case ChangeNodeTypeMapCommand c:
                map.ChangeNodeType(c.NodeId, c.NewNodeType);
                break;

            case UpdateNodeStyleMapCommand c:
                map.UpdateNodeStyle(c.NodeId, c.TextColor, c.FillColor, c.BorderDashed, c.BorderColor, c.FontSize, c.FontBold, c.FontItalic, c.FontUnderline, c.FontStrikethrough, c.LabelPlacement);
                break;

            case UpdateNodeSizeMapCommand c:
                map.UpdateNodeSize(c.NodeId, c.NewWidth, c.NewHeight);
                break;

            case UpdateNodeLabelMapCommand c:
                map.UpdateNodeLabel(c.NodeId, c.Label);
                break;

            case AddMarkerToNodeCommand c:
                map.AddMarkerToNode(c.NodeId, c.Marker);
                break;

            case RemoveMarkerFromNodeCommand c:
                map.RemoveMarkerFromNode(c.NodeId, c.Marker);
                break;

            case AddConnectorMapCommand c:
                // Self-loops are rejected with ArgumentException before the aggregate or notation
                // styles are touched.
                if (c.FromNodeId == c.ToNodeId)
                {
                    throw new ArgumentException("Connector source and target node cannot be the same.", nameof(command));
                }

                // Connector styles are looked up by the type's string name, while node styles use
                // the node type value directly. Only the style fields below fall back to notation
                // defaults; anchors, waypoints, markers, label position and LabelBorderVisible are
                // taken from the command as given.
                var edgeStyles = notationStyles.GetConnectorStyles(c.Type.ToString());
                map.AddConnector(
                    c.ConnectorId,
                    c.FromNodeId,
                    c.ToNodeId,
                    c.Type,
                    c.SourceAnchor,
                    c.TargetAnchor,
                    c.Label,
                    c.Waypoints,
                    c.Markers,
                    c.Color ?? edgeStyles?.FontColor,
                    c.FontSize ?? edgeStyles?.FontSize,
                    c.FontBold ?? edgeStyles?.FontBold,
                    c.FontItalic ?? edgeStyles?.FontItalic,
                    c.FontUnderline ?? edgeStyles?.FontUnderline,
                    c.FontStrikethrough ?? edgeStyles?.FontStrikethrough,
                    c.LabelPosition,
                    c.EdgeType ?? edgeStyles?.EdgeType,
                    c.LabelBackgroundColor ?? edgeStyles?.LabelBackgroundColor,
                    c.LabelBorderColor ?? edgeStyles?.LabelBorderColor,
                    c.LabelBorderVisible,
                    c.LineColor ?? edgeStyles?.LineColor);

                // Add inline properties if provided
                if (c.Properties is { Count: > 0 })
                {
                    // As with nodes, all templates are authorized before any property is attached.
                    // Connector properties pass PropertyId unchanged and carry only a value, with
                    // no additional value or collections.
                    foreach (var prop in c.Properties)
                    {
                        if (!await propertyAccessEvaluationContext.IsAllowedToEdit(prop.PropertyTemplateId)) throw new AccessDeniedException();
                    }

                    foreach (var prop in c.Properties)
                    {
                        map.AddPropertyToConnector(
                            c.ConnectorId,
                            prop.PropertyId,
                            prop.PropertyTemplateId,
                            prop.Value);
                    }
                }
                break;

            case RemoveConnectorMapCommand c:
                // Simple connector commands pass straight to the aggregate with no extra checks.
                map.RemoveConnector(c.ConnectorId);
                break;

            case ChangeConnectorTypeMapCommand c:
                map.ChangeConnectorType(c.ConnectorId, c.NewConnectorType);
                break;

            case UpdateConnectorStyleMapCommand c:
                map.UpdateConnectorStyle(c.ConnectorId, c.Color, c.FontSize, c.FontBold, c.FontItalic, c.FontUnderline, c.FontStrikethrough, c.LabelPosition, c.EdgeType, c.LabelBackgroundColor, c.LabelBorderColor, c.LabelBorderVisible, c.LineColor);
                break;

            case UpdateConnectorLabelMapCommand c:
                map.UpdateConnectorLabel(c.ConnectorId, c.Label);
                break;

            case AddMarkerToConnectorMapCommand c:
                map.AddMarkerToConnector(c.ConnectorId, c.Marker);
                break;

            case RemoveMarkerFromConnectorMapCommand c:
                map.RemoveMarkerFromConnector(c.ConnectorId, c.Marker);
                break;

            case UpdateConnectorHandlesAndWaypointsMapCommand c:
                map.UpdateConnectorHandlesAndWaypoints(c.ConnectorId, c.Waypoints, c.SourceAnchor, c.TargetAnchor);
                break;

            case UpdateConnectorLabelPositionMapCommand c:
                // Reuses UpdateConnectorStyle, passing null for the six leading style arguments
                // and the label position by name; parameters not named here take their declared
                // defaults.
                map.UpdateConnectorStyle(c.ConnectorId, null, null, null, null, null, null, labelPosition: c.LabelPosition);
                break;

            case ReconnectConnectorMapCommand c:
                map.ReconnectConnector(c.ConnectorId, c.FromNodeId, c.ToNodeId, c.SourceAnchor, c.TargetAnchor, c.Waypoints);
                break;

            case AddCalloutMapCommand c:
                // Callouts are tied to a node by NodeId and take their styles only from the
                // command, with no notation fallback.
                map.AddCallout(
                    c.CalloutId,
                    c.NodeId,
                    c.X,
                    c.Y,
                    c.Width,
                    c.Height,
                    c.Value,
                    c.GroupId,
                    c.ShowNumber,
                    c.ShowName,
                    c.ShowTime,
                    c.PropertyTemplateIds,
                    c.TextColor,
                    c.FontSize,
                    c.FontBold,
                    c.FontItalic,
                    c.FontUnderline,
                    c.FontStrikethrough);
                break;

            case AttachPropertyTemplateToCalloutCommand c:
                // Callout commands pass straight to the aggregate with no access or value checks.
                map.AttachPropertyTemplateToCallout(c.CalloutId, c.PropertyTemplateId);
                break;

            case DetachPropertyTemplateFromCalloutCommand c:
                map.DetachPropertyTemplateFromCallout(c.CalloutId, c.PropertyTemplateId);
                break;

            case RemoveCalloutMapCommand c:
                map.RemoveCallout(c.CalloutId);
                break;

            case MoveCalloutMapCommand c:
                map.MoveCallout(c.CalloutId, c.NewX, c.NewY, c.NewGroupId);
                break;

            case UpdateCalloutSizeMapCommand c:
                map.UpdateCalloutSize(c.CalloutId, c.NewWidth, c.NewHeight);
                break;

            case UpdateCalloutValueMapCommand c:
                map.UpdateCalloutValue(c.CalloutId, c.NewValue);
                break;

            case UpdateCalloutStyleMapCommand c:
                map.UpdateCalloutStyle(c.CalloutId, c.TextColor, c.FontSize, c.FontBold, c.FontItalic, c.FontUnderline, c.FontStrikethrough);
                break;

            case AddPropertyToNodeMapCommand c:
                // Checks run in this order: org-structure shape, value type (only when Value is
                // non-null), then edit permission. A null PropertyId gets a fresh id. Catalog and
                // org-structure values are stored as given, without the refresh done for updates.
                ValidateOrgStructValuesShape(c.OrgStructValues);
                if (c.Value is not null)
                {
                    await ValidatePropertyValueAsync(c.PropertyTemplateId, c.Value, ct);
                }
                if (!await propertyAccessEvaluationContext.IsAllowedToEdit(c.PropertyTemplateId)) throw new AccessDeniedException();
                map.AddPropertyToNode(
                    c.NodeId,
                    c.PropertyId ?? Guid.NewGuid(),
                    c.PropertyTemplateId,
                    c.Value,
                    c.AdditionalValue,
                    c.CatalogRowValues,
                    c.OrgStructValues,
                    c.FileEntities);
                break;

            case UpdatePropertyValueToNodeMapCommand c:
                // Permission is checked first, then shape; only then are the facade refresh calls
                // made, so a denied or malformed command makes no facade call.
                if (!await propertyAccessEvaluationContext.IsAllowedToEdit(c.PropertyTemplateId)) throw new AccessDeniedException();
                ValidateOrgStructValuesShape(c.OrgStructValues);
                if (c.OrgStructValues is { Count: > 0 })
                {
                    // The command is a record, so the with expression makes a changed copy, and
                    // reassigning c lets every later branch store the refreshed org-structure
                    // list.
                    var valuesForOrg = await _dataSetQueryFacade.RefreshOrgStructNamesForValuesAsync(c.OrgStructValues, ct);
                    c = c with { OrgStructValues = valuesForOrg };
                }
                if (c.CatalogRowValues is { Count: > 0 })
                {
                    // Catalog values are refreshed in the context of the property template, and
                    // the returned list replaces the command's.
                    var valuesForCatalog = await _dataSetQueryFacade.RefreshCatalogValuesForValuesAsync(c.CatalogRowValues, c.PropertyTemplateId, ct);
                    c = c with { CatalogRowValues = valuesForCatalog };
                }
                if (c.Value is not null)
                {
                    await ValidatePropertyValueAsync(c.PropertyTemplateId, c.Value, ct);
                }
                // Check if value is assigned by property id or property template id, if property id is null then node sure not have assigned value of the template so, add it;
                if (c.PropertyId == Guid.Empty)
                {
                    // Guid.Empty means the property is addressed by template rather than by id:
                    // the node's first property with that template is updated, and if none exists
                    // a new property with a fresh id is added. Example: node N holds P1 of
                    // template 7; template 7 updates P1, while template 8 adds a new property. If
                    // the node itself is not found, the add path is taken.
                    var existingProperty = map.Nodes
                        .FirstOrDefault(n => n.NodeId == c.NodeId)?
                        .Properties?
                        .FirstOrDefault(p => p.PropertyTemplateId == c.PropertyTemplateId);

                    if (existingProperty is not null)
                    {
                        map.UpdatePropertyValue(
                            c.NodeId,
                            existingProperty.PropertyId,
                            c.Value,
                            c.AdditionalValue,
                            c.CatalogRowValues,
                            c.OrgStructValues,
                            c.FileEntities);
                        break;
                    }

                    map.AddPropertyToNode(
                        c.NodeId,
                        Guid.NewGuid(),
                        c.PropertyTemplateId,
                        c.Value,
                        c.AdditionalValue,
                        c.CatalogRowValues,
                        c.OrgStructValues,
                        c.FileEntities);
                    break;
                }

                // A non-empty PropertyId is passed to the aggregate as-is, with no lookup here.
                map.UpdatePropertyValue(
                    c.NodeId,
                    c.PropertyId,
                    c.Value,
                    c.AdditionalValue,
                    c.CatalogRowValues,
                    c.OrgStructValues,
                    c.FileEntities);
                break;

            case RemovePropertyFromNodeMapCommand c:
                // Removal passes straight to the aggregate; no IsAllowedToEdit check is made in
                // this branch.
                map.RemovePropertyFromNode(c.NodeId, c.PropertyId);
                break;

            case AddPropertyToConnectorMapCommand c:
                // Only permission is checked; the connector value is not passed through
                // ValidatePropertyValueAsync.
                if (!await propertyAccessEvaluationContext.IsAllowedToEdit(c.PropertyTemplateId)) throw new AccessDeniedException();
                map.AddPropertyToConnector(
                    c.ConnectorId,
                    c.PropertyId ?? Guid.NewGuid(),
                    c.PropertyTemplateId,
                    c.Value);
                break;

            case UpdatePropertyValueToConnectorMapCommand c:
                if (!await propertyAccessEvaluationContext.IsAllowedToEdit(c.PropertyTemplateId)) throw new AccessDeniedException();

                // Check if value is assigned by property id or property template id, if property id is null then connector sure not have assigned value of the template so, add it;
                if (c.PropertyId == Guid.Empty)
                {
                    // Same template-based lookup as for nodes: update the connector's first
                    // property of the template if present, otherwise add one with a fresh id.
                    var existingProperty = map.Connectors
                        .FirstOrDefault(n => n.ConnectorId == c.ConnectorId)?
                        .Properties?
                        .FirstOrDefault(p => p.PropertyTemplateId == c.PropertyTemplateId);

                    if (existingProperty is not null)
                    {
                        map.UpdateConnectorPropertyValue(
                            c.ConnectorId,
                            existingProperty.PropertyId,
                            c.Value);
                        break;
                    }

                    map.AddPropertyToConnector(
                        c.ConnectorId,
                        Guid.NewGuid(),
                        c.PropertyTemplateId,
                        c.Value);
                    break;
                }

                map.UpdateConnectorPropertyValue(
                    c.ConnectorId,
                    c.PropertyId,
                    c.Value);
                break;

            case RemovePropertyFromConnectorMapCommand c:
                map.RemovePropertyFromConnector(c.ConnectorId, c.PropertyId);
                break;

            case LinkNestedMapCommand c:
                // Logs the incoming link with the parent map, node and child map ids before any
                // check.
                _logger.LogInformation("[DIAG] LinkNestedMapCommand received: MapId={MapId}, NodeId={NodeId}, ChildMapId={ChildMapId}",
                    map.Id, c.NodeId, c.ChildMapId);

                // When the command stream is replayed (e.g. on branch creation) the access check is skipped.
                if (!skipAccessChecks)
                {
                    // Security: verify that caller has access to the referenced map
                    var hasAccess = await _accessEvaluationService.CanHaveAccessAsync(
                        user,
                        AccessRuleResourceType.Map,
                        AccessRole.FullAccess,
                        new[] { c.ChildMapId },
                        ct);

                    // A denied check logs and throws before any edge is touched.
                    if (!hasAccess)
                    {
                        _logger.LogWarning("[DIAG] LinkNestedMapCommand: Access denied for ChildMapId={ChildMapId}", c.ChildMapId);
                        throw new AccessDeniedException();
                    }
                }

                // Remove existing outgoing edge synchronously before AddNested()
                await SoftDeleteNestedMapEdgeAsync(map, c.NodeId, ct);

                // Remove any existing edge where ChildMapId = our ChildMapId but with a different ParentMapId
                // if it no longer forms a valid hierarchy, before creating a new one.
                await SoftDeleteInvalidParentEdgeAsync(c.ChildMapId, map.Id, ct);

                // By this point the node's previous child edge, if any, has been soft-deleted, and
                // so has any live edge of the target child under another parent that no longer
                // fits the hierarchy rules. A still-valid edge under another parent remains, so
                // the insert below returns 0.
                var edgeId = Guid.NewGuid();
                // Same guarded insert as the AddNode path: at most one live edge per child map.
                var insertResult = await _dbContext.Database.ExecuteSqlRawAsync(
                    @"INSERT INTO ""BusinessKit"".""MapLinkEdges"" (""Id"", ""ParentMapId"", ""ChildMapId"", ""BranchId"", ""LastUpdatedAt"", ""IsDeleted"")
                      VALUES (@p0, @p1, @p2, @p3, @p4, false)
                      ON CONFLICT (""ChildMapId"") WHERE ""IsDeleted"" = false DO NOTHING",
                    new object[] { edgeId, map.Id, c.ChildMapId, map.CurrentBranchId, DateTimeOffset.UtcNow }, ct);

                // Guard: ExecuteSqlRawAsync returns 0 if ON CONFLICT DO NOTHING ignored the insert
                if (insertResult == 0)
                {
                    // Unlike the AddNode path, a null lookup here does not reject; only a live
                    // edge owned by another parent gives a 409. An edge already owned by this map,
                    // such as one reserved by AddNodeMapCommand, lets the command continue.
                    var existingEdge = await _dbContext.MapLinkEdges
                        .FirstOrDefaultAsync(e => e.ChildMapId == c.ChildMapId && !e.IsDeleted, ct);

                    if (existingEdge != null && existingEdge.ParentMapId != map.Id)
                    {
                        _logger.LogWarning("[DIAG] LinkNestedMapCommand rejected: ChildMapId={ChildMapId} is already linked to ParentMapId={ParentMapId}",
                            c.ChildMapId, existingEdge.ParentMapId);
                        throw new ConflictException($"Map '{c.ChildMapId}' is already linked as a nested map and cannot be linked again.");
                    }

                    _logger.LogInformation("[DIAG] LinkNestedMapCommand: ChildMapId={ChildMapId} already has pre-created MapLinkEdge for this parent, proceeding",
                        c.ChildMapId);
                }

                // The aggregate is linked only after the database edge exists or is confirmed to
                // belong to this map.
                map.LinkNodeToNestedMap(c.NodeId, c.ChildMapId);
                _logger.LogInformation("[DIAG] LinkNestedMapCommand: Successfully linked NodeId={NodeId} -> ChildMapId={ChildMapId}",
                    c.NodeId, c.ChildMapId);
                break;

            case UnlinkNestedMapCommand c:
                // Soft-delete MapLinkEdge synchronously before unlinking
                await SoftDeleteNestedMapEdgeAsync(map, c.NodeId, ct);
                // UnlinkNestedMap must follow the soft-delete, because the helper reads the node's
                // NestedMapId, which unlinking would clear.
                map.UnlinkNestedMap(c.NodeId);
                break;

            case ReferencedMapCommand c:
                // Referencing needs FullAccess on the source map, and a replay can skip that
                // check.
                if (!skipAccessChecks)
                {
                    if (!await _accessEvaluationService.CanHaveAccessAsync(
                        user,
                        AccessRuleResourceType.Map,
                        AccessRole.FullAccess,
                        new[] { c.SourceMapId },
                        ct))
                    {
                        throw new AccessDeniedException();
                    }
                }
                // Validate that the referenced map exists and its notation is allowed for linking
                await ValidateLinkedMapNotationAsync(c.SourceMapId, ct);
                // Remove the nested-map edge of this node before referencing another map.
                await SoftDeleteNestedMapEdgeAsync(map, c.NodeId, ct);
                // Runs last, after the notation check and after the node's nested-map edge has
                // been soft-deleted, so a rejected reference leaves the node's nested edge intact.
                map.ReferenceMap(c.NodeId, c.SourceMapId);
                break;

            case UnreferencedMapCommand c:
                // Unreferencing touches only the aggregate; no edge or access work is done.
                map.UnreferenceMap(c.NodeId);
                break;

            case LinkObjectSourceCommand c:
                // The row must exist before the aggregate records the link, and a missing row ends
                // the command with 409.
                await EnsureObjectSourceRowExistsAsync(c.DataSetId, c.RowKey, ct);
                map.LinkObjectSource(c.NodeId, c.DataSetId, c.RowKey);
                break;

            case UnlinkObjectSourceCommand c:
                // Unlinking needs no row check and touches only the aggregate.
                map.UnlinkObjectSource(c.NodeId);
                break;

            default:
                // Any command type without a case is logged by name and rejected with
                // NotSupportedException, so new command types need a case here.
                _logger.LogWarning("Unsupported command type encountered in ApplySingleCommand: {CommandType}", command.GetType().Name);
                throw new NotSupportedException($"Command type '{command.GetType().Name}' is not supported.");
        }
    }

    /// <summary>
    /// Удаляет ребро дочерней карты к другому родителю, если старый родитель и дочерняя карта
    /// больше не образуют допустимую иерархию уровней (или одна из них удалена/не найдена).
    /// </summary>
    internal async Task SoftDeleteInvalidParentEdgeAsync(
        Guid childMapId,
        Guid newParentMapId,
        CancellationToken ct)
    {
        // Finds a live edge that links the child to some parent other than the new one. The read
        // is AsNoTracking and takes the first match; with the unique index on live ChildMapId rows
        // there is at most one.
        var existingEdge = await _dbContext.MapLinkEdges
            .AsNoTracking()
            .FirstOrDefaultAsync(
                edge => edge.ChildMapId == childMapId
                     && edge.ParentMapId != newParentMapId
                     && !edge.IsDeleted,
                ct);

        // No competing edge means there is nothing to clean up before the insert.
        if (existingEdge is null)
        {
            return;
        }

        // Определяем уровни родителя и дочерней карты через Maps-проекцию
        var mapLevels = await _dbContext.Maps
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(m => m.Id == existingEdge.ParentMapId
                     || m.Id == childMapId)
            .Select(m => new { m.Id, m.Notation, m.Level, m.DeletedOn })
            .ToListAsync(ct);

        // Global query filters are ignored so that maps those filters exclude still load and their
        // DeletedOn can be checked. A map that is still absent leaves oldParent or child null.
        var oldParent = mapLevels.FirstOrDefault(m => m.Id == existingEdge.ParentMapId);
        var child = mapLevels.FirstOrDefault(m => m.Id == childMapId);

        // The old edge is kept only when both maps exist, neither is deleted, and
        // MapHierarchyRules accepts the child's level under the old parent's notation and level.
        // Example: the old parent has DeletedOn set, the edge is judged invalid and soft-deleted,
        // and the child can then be linked to the new parent.
        var isValidEdge = oldParent is not null
            && child is not null
            && oldParent.DeletedOn is null
            && child.DeletedOn is null
            && WelveLia.Shared.Constants.MapHierarchyRules.IsValidChildLevel(oldParent.Notation, oldParent.Level, child.Level);
        if (isValidEdge)
        {
            return;
        }

        // The update targets the edge by id and only while it is still live, so an edge deleted in
        // the meantime gives 0 rows and no log.
        var softDeletedRows = await _dbContext.Database.ExecuteSqlRawAsync(
            @"UPDATE ""BusinessKit"".""MapLinkEdges""
            SET ""IsDeleted"" = true, ""LastUpdatedAt"" = @p1
            WHERE ""Id"" = @p0 AND ""IsDeleted"" = false",
            new object[] { existingEdge.Id, DateTimeOffset.UtcNow }, ct);

        if (softDeletedRows > 0)
        {
            _logger.LogInformation(
                "Soft-deleted invalid parent edge during relink: OldParentMapId={OldParentMapId}, NewParentMapId={NewParentMapId}, ChildMapId={ChildMapId}",
                existingEdge.ParentMapId,
                newParentMapId,
                childMapId);
        }
    }

    private async Task SoftDeleteNestedMapEdgeAsync(
        MapAggregate map,
        Guid nodeId,
        CancellationToken ct)
    {
        // The child map id comes from the node in the aggregate, not from the command. A missing
        // node or a node with no nested map returns without any database call.
        var node = map.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
        if (node?.NestedMapId is not { } oldChildId) return;

        // Every live edge with this child id is soft-deleted whatever its parent; with the unique
        // index on live rows that is at most one.
        var softDeletedRows = await _dbContext.Database.ExecuteSqlRawAsync(
            @"UPDATE ""BusinessKit"".""MapLinkEdges""
              SET ""IsDeleted"" = true, ""LastUpdatedAt"" = @p1
              WHERE ""ChildMapId"" = @p0 AND ""IsDeleted"" = false",
            new object[] { oldChildId, DateTimeOffset.UtcNow }, ct);

        if (softDeletedRows > 0)
        {
            _logger.LogInformation(
                "SoftDeleteNestedMapEdge: MapId={MapId}, NodeId={NodeId}, ChildMapId={ChildMapId} — edge soft-deleted synchronously",
                map.Id, nodeId, oldChildId);
        }
    }

    private async Task ValidateLinkedMapNotationAsync(Guid targetMapId, CancellationToken ct)
    {
        // A missing or soft-deleted target map raises NotFoundException before the notation rules
        // are applied.
        var target = await _dbContext.Maps
            .AsNoTracking()
            .Where(m => m.Id == targetMapId && m.DeletedOn == null)
            .Select(m => new { m.Notation, m.NotationVariant })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException($"Target map '{targetMapId}' not found");

        // Notation is compared in lower case, so 'UML_Component' is blocked just like
        // 'uml_component'.
        var normalizedNotation = target.Notation.ToLowerInvariant();

        bool notationIsBlockedForLinking = normalizedNotation == "uml_component" ||
            normalizedNotation == "uml_deployment";

        if (notationIsBlockedForLinking)
        {
            throw new ConflictException($"Cannot link to map '{targetMapId}': notation '{normalizedNotation}' is not allowed for linking.");
        }

        // C4 maps are linkable only with the 'component' variant.
        if (normalizedNotation == "c4" &&
            target.NotationVariant?.ToLowerInvariant() != "component")
        {
            throw new ConflictException($"Cannot link to map '{targetMapId}': C4 maps are only allowed for linking with 'component' variant.");
        }
    }

    internal async Task ValidatePropertyValueAsync(int propertyTemplateId, string value, CancellationToken ct)
    {
        // An unknown template id raises NotFoundException even though the value itself might be
        // fine.
        var template = await _dbContext.PropertyTemplates
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == propertyTemplateId, ct)
            ?? throw new NotFoundException($"PropertyTemplate with id={propertyTemplateId} not found");

        // Base types are matched through the template's TypeId; when none are related, the value
        // is accepted without checks.
        var relatedBaseTypes = await _dbContext.BaseTypes
            .AsNoTracking()
            .Where(x => x.PropertyTypeId == template.TypeId)
            .ToArrayAsync(ct);

        if (relatedBaseTypes.Length == 0)
        {
            return;
        }

        // Surrounding whitespace is ignored by every parse below.
        var trimmed = value?.Trim();

        // A name must equal a related base type's name exactly; no case folding is applied.
        bool Matches(string name) => relatedBaseTypes.Any(bt => bt.Name == name);

        // Order matters: check narrower subtypes (Десятичное число, Целое число) BEFORE the broader
        // "Текст" parent, otherwise "Текст" match short-circuits and skips number validation.
        if (Matches("Десятичное число"))
        {
            // Commas become dots before an invariant-culture parse, so '3,14' and ' 12,5 ' both
            // pass. A comma used as a thousands separator also turns into a dot, so '1,234.5'
            // becomes '1.234.5' and is rejected.
            if (!decimal.TryParse(trimmed?.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                throw new BadRequestException($"Property '{template.DisplayName}' expects decimal number");
            }
        }
        else if (Matches("Целое число"))
        {
            // NumberStyles.Integer allows an optional sign and surrounding whitespace but no
            // decimal point: '-7' passes and '12.0' is rejected.
            if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                throw new BadRequestException($"Property '{template.DisplayName}' expects integer number");
            }
        }
        else if (Matches("Истина/ложь"))
        {
            // bool.TryParse accepts 'true' or 'false' in any letter case; '1' or 'yes' are
            // rejected.
            if (!bool.TryParse(trimmed, out _))
            {
                throw new BadRequestException($"Property '{template.DisplayName}' expects boolean value");
            }
        }
        else if (Matches("Текст") || Matches("Ссылка") || Matches("Иконка"))
        {
            // Универсальное текстовое значение — принимаем как есть.
        }
        else if (Matches("Изображение"))
        {
            // Image-typed properties reject any plain string value. A type matching none of these
            // names falls through and the value is accepted.
            throw new BadRequestException($"Property '{template.DisplayName}' type requires structured value, not string");
        }
    }

    /// <summary>
    /// Defensive contract: each <c>OrgStructValues</c> entry must carry EITHER a SelectedEntity node id OR a
    /// SelectedBusinessRoleId — never both.
    /// </summary>
    internal static void ValidateOrgStructValuesShape(IReadOnlyCollection<OrgStructurePropertyDto>? values)
    {
        // A null collection is accepted. Entries with neither a node nor a role also pass; only
        // entries carrying both are rejected.
        if (values is null) return;

        foreach (var v in values)
        {
            // An empty SelectedEntity list counts as no node, and an empty role string counts as
            // no role.
            var hasNode = v.SelectedEntity is { Count: > 0 };
            var hasRole = !string.IsNullOrEmpty(v.SelectedBusinessRoleId);
            if (hasNode && hasRole)
                throw new BusinessValidationException("ОШС-значение свойства не может одновременно содержать узел ОШС и бизнес-роль");
        }
    }
    #endregion
}
