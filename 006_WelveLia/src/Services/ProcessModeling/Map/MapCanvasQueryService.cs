/*
 * Builds the canvas payload for one map branch as seen by one user: nodes, connectors, callouts,
 * map metadata, breadcrumbs, permissions, approval state and, for small maps, inlined calculation
 * property values. GetCanvasAsync reads the stored projection first. When no projection exists, it
 * loads the event-sourced aggregate under a time limit and schedules a background projection
 * rebuild. When a projection exists but the hot layer reports pending events, it reloads the
 * aggregate so those events are included. The node list then passes in order through linked-map
 * title enrichment, instance name override, callout property filling and inline value loading, and
 * finally unreadable property templates are stripped from connectors and callouts in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Notation;
using WelveLia.Application.Helpers;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Services.ProcessModeling.Projections;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Holds no per-request state; every field is an injected dependency, so all data for one canvas
/// lives in locals of GetCanvasAsync.
/// </summary>
public sealed class MapCanvasQueryService : IMapCanvasQueryService
{
    private readonly PSDatabaseContext dbContext;
    private readonly ILogger<MapCanvasQueryService> logger;
    private readonly IAggregateRepository<MapAggregate> aggregateRepository;
    private readonly IProjectionRebuildService projectionRebuildService;
    private readonly IMapPermissionsService mapPermissionsService;
    private readonly IPropertyMaterializerService propertyMaterializerService;
    private readonly IObjectInstanceValueProvider objectInstanceValueProvider;
    private readonly ICalloutPropertyService calloutPropertyService;
    private readonly IAccessEvaluationService accessEvaluationService;
    private readonly IApprovalProcessQueryFacade approvalProcessQueryFacade;
    private readonly ISystemStaticRulesService staticRulesService;
    private readonly IUserQueryService userQueryService;
    /// <summary>
    /// Optional: when absent, the pending-events check is skipped and the payload always reports no
    /// pending hot layer events.
    /// </summary>
    private readonly IHotLayerStore? hotLayerStore;

    /// <summary>
    /// Maximum time to wait for EventStore aggregate loading when projection is missing.
    /// If exceeded, throws CanvasLoadTimeoutException to fall back to lazy loading.
    /// </summary>
    private const int EventStoreLoadTimeoutSeconds = 10;

    /// <summary>
    /// Maximum number of nodes whose Calculation properties can be eagerly inlined
    /// into the initial payload. Beyond this threshold, values are fetched lazily
    /// via GET /api/map/{mapId}/branches/{branchId}/property-values.
    /// </summary>
    private const int CanvasPropertyInlineThreshold = 50;

    /// <summary>
    /// The hot layer store defaults to null, so the service can be built without one.
    /// </summary>
    public MapCanvasQueryService(
        PSDatabaseContext dbContext,
        ILogger<MapCanvasQueryService> logger,
        IAggregateRepository<MapAggregate> aggregateRepository,
        IProjectionRebuildService projectionRebuildService,
        IMapPermissionsService mapPermissionsService,
        IPropertyMaterializerService propertyMaterializerService,
        IObjectInstanceValueProvider objectInstanceValueProvider,
        ICalloutPropertyService calloutPropertyService,
        IAccessEvaluationService accessEvaluationService,
        IApprovalProcessQueryFacade approvalProcessQueryFacade,
        ISystemStaticRulesService staticRulesService,
        IUserQueryService userQueryService,
        IHotLayerStore? hotLayerStore = null)
    {
        this.dbContext = dbContext;
        this.logger = logger;
        this.aggregateRepository = aggregateRepository;
        this.projectionRebuildService = projectionRebuildService;
        this.mapPermissionsService = mapPermissionsService;
        this.propertyMaterializerService = propertyMaterializerService;
        this.objectInstanceValueProvider = objectInstanceValueProvider;
        this.calloutPropertyService = calloutPropertyService;
        this.accessEvaluationService = accessEvaluationService;
        this.approvalProcessQueryFacade = approvalProcessQueryFacade;
        this.staticRulesService = staticRulesService;
        this.userQueryService = userQueryService;
        this.hotLayerStore = hotLayerStore;
    }

    /// <summary>
    /// Returns null for a missing or deleted branch or a missing map, and additionally for a
    /// deleted map or an absent aggregate when no projection exists; throws
    /// CanvasLoadTimeoutException when the fallback aggregate load exceeds the timeout.
    /// </summary>
    public async Task<MapDto?> GetCanvasAsync(Guid mapId, Guid branchId, UserDto user, CancellationToken ct)
    {
        logger.LogInformation("Request received for canvas data: Map {MapId}, Branch {BranchId}", mapId, branchId);

        // A null projection is what routes the request to the event store below; a found
        // projection is used as the base geometry.
        var projection = await dbContext.MapProjections
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);

        var map = await dbContext.Maps
            .FirstOrDefaultAsync(p => p.Id == mapId, ct);

        var branchInfo = await dbContext.Branches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == branchId, ct);

        // The branch check runs before any aggregate load, so a deleted branch yields null even if
        // a projection for it is still stored.
        if (branchInfo is null || branchInfo.DeletedOn != null) return null;

        MapAggregate? aggregate = null;

        if (projection is null)
        {
            logger.LogInformation("MapProjection not found for Map {MapId}, Branch {BranchId}. Loading from EventStore.", mapId, branchId);
            
            // The deleted-map check only happens on this path; with a projection present, only a
            // missing map row returns null further down.
            if (map is null || map.DeletedOn != null) return null;

            // The linked source cancels when either the caller's token fires or the timeout
            // elapses, so the catch filter below can tell the two apart.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            
            try
            {
                cts.CancelAfter(TimeSpan.FromSeconds(EventStoreLoadTimeoutSeconds));
                
                var eventStoreStart = DateTimeOffset.UtcNow;
                // Only this load uses the timed token; later queries use the caller's token
                // directly.
                aggregate = await aggregateRepository.LoadAsync(mapId, branchId, ct: cts.Token);
                
                // Returning here skips the projection rebuild, since there is no aggregate to
                // project.
                if (aggregate is null) return null; 

                var loadDuration = DateTimeOffset.UtcNow - eventStoreStart;
                logger.LogInformation("Loaded map {MapId} from EventStore. Version={Version}, Duration={DurationMs}ms",
                    mapId, aggregate.Version, loadDuration.TotalMilliseconds);

                // The rebuild is not awaited and uses CancellationToken.None, so it keeps running
                // after this request has returned and does not delay the response.
                _ = Task.Run(() =>projectionRebuildService.RebuildProjectionAsync(mapId, branchId, CancellationToken.None));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only on timeout, because caller cancellation leaves ct cancelled and the
                // filter lets that exception propagate unchanged; the rebuild is still scheduled
                // so a later request can find a projection.
                _ = Task.Run(() => projectionRebuildService.RebuildProjectionAsync(mapId, branchId, CancellationToken.None));
                
                throw new CanvasLoadTimeoutException(mapId, EventStoreLoadTimeoutSeconds);
            }
        }
        
        // On the projection path the map row has not been checked yet; its deleted state is not
        // checked here.
        if (map is null) return null;

        // The dictionary is keyed by user id as a string, which is why the author is looked up
        // with CreatedBy.ToString(); an unknown author yields null.
        var allUsers = await userQueryService.GetUsersDictionaryAsync(ct);
        
        var permissions = await mapPermissionsService.ComputePermissionsAsync(mapId, branchId, user, ct);
        
        var mapContextDto = await mapPermissionsService.GetContextAsync(mapId, branchId, user, ct);

        var approvalProcess = await approvalProcessQueryFacade.GetApprovalProcessWithAccessAsync(
            map.Id, user.Id, allUsers,
            ct);
        
        var mapAuthorUser = allUsers.GetValueOrDefault(map.CreatedBy.ToString());
        
        // Both names are lowercased for a case-insensitive match; no matching notation leaves
        // notationDto null.
        var notation = await dbContext.Notations
            .AsNoTracking()
            .FirstOrDefaultAsync(n => n.Name.ToLower() == map.Notation.ToLower(), ct);
        
        var notationDto = notation == null ? null : new NotationLiteDto
        {
            Id = notation.Id,
            Name = notation.Name.ToLower()
        };

        // Check for Hot Layer events BEFORE using projection to prevent data duplication
        var hasPendingEvents = false;
        if (hotLayerStore is not null)
        {
            try
            {
                // A failing hot layer check is logged and treated as no pending events, so the
                // projection is used as is.
                hasPendingEvents = await hotLayerStore.HasEventsAsync(mapId, branchId, ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to check Hot Layer events for Map {MapId}, Branch {BranchId}", mapId, branchId);
            }
        }

        string? mapIdentifier = null;
        Guid? parentId = null;
        var breadcrumbs = new List<BreadcrumbItemDto>();

        // Maps without a hierarchy entry get no identifier, no parent id and an empty breadcrumb
        // list.
        var analyticEntry = await dbContext.AnalyticHierarchies
            .AsNoTracking()
            .FirstOrDefaultAsync(ah => ah.MapId == mapId, ct);

        if (analyticEntry is not null)
        {
            mapIdentifier = analyticEntry.Identifier;

            var pathString = analyticEntry.Path.ToString();

            if (!string.IsNullOrEmpty(pathString))
            {
                // The ltree path is dot-separated and each label is decoded back to a map id, in
                // path order.
                var pathSegments = pathString.Split('.')
                    .Select(LTreeExtensions.FromLTreeLabel)
                    .ToList();

                if (pathSegments.Count > 1)
                {
                    // The second-to-last segment becomes the parent; for segments [A, B, C] the
                    // parent is B, and a single-segment path leaves parentId null.
                    parentId = pathSegments[^2];
                }

                // One query fetches the titles of all path maps; results are matched by id
                // afterwards because the query does not preserve path order.
                var breadcrumbEntries = await dbContext.AnalyticHierarchies
                    .AsNoTracking()
                    .Where(ah => pathSegments.Contains(ah.MapId))
                    .Select(ah => new { ah.MapId, ah.Title })
                    .ToListAsync(ct);

                var titlesByMapId = breadcrumbEntries.ToDictionary(x => x.MapId, x => x.Title);

                // Iterating the path rather than the query result keeps breadcrumbs in path order;
                // segments without a hierarchy row are skipped, not shown untitled.
                foreach (var segmentMapId in pathSegments.Select(segment => segment))
                {
                    if (!titlesByMapId.TryGetValue(segmentMapId, out var title)) continue;

                    breadcrumbs.Add(new BreadcrumbItemDto
                    {
                        Id = segmentMapId,
                        Title = title
                    });
                }
            }
        }

        List<MapNodeDto>? nodes;
        List<MapConnectorDto>? connectors;
        List<MapCalloutDto>? callouts;
        long currentVersion;

        // Set when the projection was missing and the event store load succeeded; domain entities
        // are mapped to DTOs and callout connectors are derived from domain callouts and nodes.
        if (aggregate is not null)
        {
            nodes = aggregate.Nodes.Select(MapNodeDto.FromDomain).ToList();
            connectors = aggregate.Connectors.Select(MapConnectorDto.FromDomain).ToList();
            callouts = aggregate.Callouts.Select(MapCalloutDto.FromDomain).ToList();
            var calloutConnectors = CalloutConnectorBuilder.BuildCalloutConnectors(
                aggregate.Callouts,
                aggregate.Nodes);
            connectors.AddRange(calloutConnectors);
            currentVersion = aggregate.Version;
            hasPendingEvents = false; // Aggregate already includes all events from EventStore
        }
        else
        {
            // These are the projection's own lists, so the callout connectors appended next go
            // into the projection's connector list.
            nodes = projection!.Nodes;
            connectors = projection.Connectors;
            callouts = projection.Callouts;
            currentVersion = projection.Version;

            var projectionCalloutConnectors = CalloutConnectorBuilder.BuildCalloutConnectorsFromDto(callouts, nodes);
            connectors.AddRange(projectionCalloutConnectors);

            // When the Hot Layer holds events newer than the projection,
            // reload the aggregate so that they are included.
            if (hasPendingEvents)
            {
                try
                {
                    // This reload uses the caller's token without the timeout applied on the
                    // missing-projection path.
                    var aggregateWithEvents = await aggregateRepository.LoadAsync(mapId, branchId, ct: ct);
                    if (aggregateWithEvents is not null)
                    {
                        // All three lists and the version are replaced, discarding the
                        // projection-based connectors and their appended callout connectors, which
                        // are rebuilt from the aggregate.
                        nodes = aggregateWithEvents.Nodes.Select(MapNodeDto.FromDomain).ToList();
                        connectors = aggregateWithEvents.Connectors.Select(MapConnectorDto.FromDomain).ToList();
                        callouts = aggregateWithEvents.Callouts.Select(MapCalloutDto.FromDomain).ToList();
                        var calloutConnectorsFromAggregate = CalloutConnectorBuilder.BuildCalloutConnectors(
                            aggregateWithEvents.Callouts,
                            aggregateWithEvents.Nodes);
                        connectors.AddRange(calloutConnectorsFromAggregate);
                        currentVersion = aggregateWithEvents.Version;
                        hasPendingEvents = false;
                        
                        logger.LogDebug(
                            "Loaded fresh aggregate state from Hot Layer for Map {MapId}, Branch {BranchId}, Version {Version}",
                            mapId, branchId, aggregateWithEvents.Version);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, 
                        "Failed to load aggregate with Hot Layer events for Map {MapId}, Branch {BranchId}. Using projection.", 
                        mapId, branchId);
                    // Fall back to projection if EventStore is not available
                    // hasPendingEvents remains true - client will poll for events
                }
            }
        }

        // Linked-map titles are resolved first and instance names second, both returning new
        // lists; the draft flag comes from the map context and controls broken-link detection.
        nodes = await EnrichNodesWithLinkedMapTitlesAsync(mapId, nodes!, mapContextDto.IsDraftBranch, ct);

        // Enrich Instance nodes with the current catalog object name (live override).
        nodes = await EnrichInstanceNodesWithCatalogNameAsync(mapId, branchId, nodes, ct);

        // Callouts are filled using the enriched nodes, before denied properties are removed
        // further down.
        callouts = await calloutPropertyService.FillCalloutsWithPropertiesAsync(
            callouts!, nodes, mapId, branchId, ct);

        // Eagerly inline Calculation property values ONLY for small maps
        // Large maps (> CanvasPropertyInlineThreshold nodes) get a lazy URL instead.
        var canvasPropertyValues = await TryLoadInlineCanvasPropertyValuesAsync(mapId, branchId, nodes!, connectors!, ct);
        
        // A missing role counts as having neither flag.
        var isFullEditor = permissions.UserRole?.HasFlag(AccessRole.FullAccess) ?? false;
        var isApprovalEditor = permissions.UserRole?.HasFlag(AccessRole.Editor) ?? false;

        // Filtering mutates the connector and callout lists in place; the same lists are put into
        // the result, so the filtering shows in the payload.
        await HideDeniedProperties(user, connectors ?? [], callouts ?? [], ct);

        var result = new MapDto
        {
            CreatedBy = mapAuthorUser,
            CreatedAt = map.CreatedOn,
            MapId = mapId,
            BranchId = branchId,
            Title = map.Title,
            Notation = map.Notation.ToLower(),
            NotationDto = notationDto,
            Level = map.Level,
            NotationVariant = map.NotationVariant,

            Identifier = mapIdentifier,
            ParentId = parentId,
            Breadcrumbs = breadcrumbs,

            Nodes = nodes!,
            Connectors = connectors!,
            Callouts = callouts!,

            CanvasPropertyValues = canvasPropertyValues,

            ProjectionVersion = currentVersion,
            HasPendingHotLayerEvents = hasPendingEvents,
            
            IsAllowToEdit = permissions.CanEditCanvas,
            HasFullEditAccess = isFullEditor,
            IsAllowToApprove = permissions.CanApprove
        };

        // Approval editing needs the Editor flag and a state other than Approved; with no approval
        // process at all the state compares as not Approved, so an Editor may still edit.
        result.IsAllowToEditApproval = (approvalProcess?.ApprovalProcess?.CurrentState != ApprovalState.Approved) && isApprovalEditor;
        result.IsAllowToAddReferenceProcesses = staticRulesService.IsLinkEnabled();
        
        result.ApprovalProcess = approvalProcess?.ApprovalProcess;
        result.CanTakeToEditing = permissions.CanTakeToEditing;
        result.IsLatestDraftBranch = permissions.IsLatestDraftBranch;
        result.IsDraftBranch = permissions.IsDraftBranch;
        
        result.Context = mapContextDto;
        result.Settings = new FlowMapSettingsViewModel
        {
            PaperEnabled = false,
            CurrentNotationId = 1,
            PaperType = 0,
            LayoutType = 0
        };

        return result;
    }

    /// <summary>
    /// Node count alone decides: 50 nodes are inlined, 51 are not; any exception from the
    /// materializer is logged and turned into null so the canvas still loads.
    /// </summary>
    internal async Task<List<CanvasPropertyValueDto>?> TryLoadInlineCanvasPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        List<MapNodeDto> nodes,
        List<MapConnectorDto> connectors,
        CancellationToken ct)
    {
        if (nodes.Count > CanvasPropertyInlineThreshold)
        {
            return null;
        }

        try
        {
            return await propertyMaterializerService.GetAllCanvasPropertyValuesAsync(
                mapId, branchId, nodes, connectors, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Failed to inline canvas property values for Map {MapId}. Frontend will use lazy endpoint.",
                mapId);
            return null;
        }
    }

    /// <summary>
    /// Replaces the label of each Instance node with the name from the object instance provider;
    /// nodes without an entry or with an empty name keep their stored label.
    /// </summary>
    private async Task<List<MapNodeDto>> EnrichInstanceNodesWithCatalogNameAsync(
        Guid mapId,
        Guid branchId,
        List<MapNodeDto> nodes,
        CancellationToken ct)
    {
        // Only nodes whose Type is exactly "Instance" are looked up; without any, the provider is
        // not called.
        var instanceIds = nodes
            .Where(n => n.Type == "Instance")
            .Select(n => n.Id)
            .ToList();

        if (instanceIds.Count == 0)
            return nodes;

        var instances = await objectInstanceValueProvider.GetAsync(mapId, branchId, instanceIds, ct);
        // Nodes are records, so a changed node is a copy with a copied Data; other nodes are
        // passed through unchanged.
        return nodes
            .Select(node => instances.TryGetValue(node.Id, out var info) && !string.IsNullOrEmpty(info.Name)
                ? node with { Data = node.Data with { Label = info.Name } }
                : node)
            .ToList();
    }

    /// <summary>
    /// Sets nested and referenced map titles and the nested-link broken flag on each node's data,
    /// using one query per table for all linked maps.
    /// </summary>
    private async Task<List<MapNodeDto>> EnrichNodesWithLinkedMapTitlesAsync(
        Guid mapId,
        List<MapNodeDto> nodes,
        bool isDraftBranch,
        CancellationToken ct)
    {
        // Nested and referenced ids are pooled and deduplicated; a node nesting and referencing
        // map X adds X once.
        var linkedMapIds = nodes
            .SelectMany(n => new[] { n.Data?.NestedMapId, n.Data?.ReferencedMapId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        if (linkedMapIds.Count == 0)
            return nodes;

        // Deleted maps are excluded, so links to them get a null title; a null title in the
        // database becomes an empty string.
        var linkedMaps = await dbContext.Maps
            .AsNoTracking()
            .Where(map => linkedMapIds.Contains(map.Id) && map.DeletedOn == null)
            .Select(map => new { map.Id, Title = map.Title ?? string.Empty, map.Level })
            .ToDictionaryAsync(map => map.Id, map => map, ct);

        // Build active nested map IDs: nested maps that have an active (non-deleted) MapLinkEdge
        var activeNestedMapIds = await dbContext.MapLinkEdges
            .AsNoTracking()
            .Where(e => e.ParentMapId == mapId && !e.IsDeleted && linkedMapIds.Contains(e.ChildMapId))
            .Select(e => e.ChildMapId)
            .ToHashSetAsync(ct);

        // Load parent (current) map notation and level for validation
        var parent = await dbContext.Maps
            .AsNoTracking()
            .Where(m => m.Id == mapId)
            .Select(m => new { m.Notation, m.Level })
            .FirstOrDefaultAsync(ct);

        // Nodes without data are returned untouched.
        return nodes.Select(node =>
        {
            var data = node.Data;
            if (data is null)
                return node;

            string? nestedTitle = null;
            string? referencedTitle = null;

            // Titles are recomputed every time, so a stale stored title is overwritten and a title
            // for a deleted or missing map is cleared to null.
            if (data.NestedMapId.HasValue && linkedMaps.TryGetValue(data.NestedMapId.Value, out var nestedMap))
                nestedTitle = nestedMap.Title;

            if (data.ReferencedMapId.HasValue && linkedMaps.TryGetValue(data.ReferencedMapId.Value, out var referencedMap))
                referencedTitle = referencedMap.Title;

            // Only check broken link on draft branches
            bool isBroken = false;
            // Outside draft branches, or when the current map row is missing, the flag is always
            // false; a nested map that is deleted or missing also stays unflagged because it is
            // absent from linkedMaps.
            if (isDraftBranch && parent is not null)
            {
                if (data.NestedMapId.HasValue && linkedMaps.TryGetValue(data.NestedMapId.Value, out var nested))
                {
                    bool noActiveLink = !activeNestedMapIds.Contains(data.NestedMapId.Value);
                    bool invalidLevel = !MapHierarchyRules.IsValidChildLevel(parent.Notation, parent.Level, nested.Level);
                    // A nested map is broken when no active edge from this map exists or its level
                    // is not a valid child level for this map's notation and level; either reason
                    // alone is enough.
                    isBroken = noActiveLink || invalidLevel;
                }
            }

            // When all three values already match, the same node instance is returned and no copy
            // is made.
            if (data.NestedMapTitle == nestedTitle &&
                data.ReferencedMapTitle == referencedTitle &&
                data.NestedMapLinkBroken == isBroken)
                return node;

            return node with
            {
                Data = data with
                {
                    NestedMapTitle = nestedTitle,
                    ReferencedMapTitle = referencedTitle,
                    NestedMapLinkBroken = isBroken
                }
            };
        }).ToList();
    }

    /// <summary>
    /// Strips, in place, every property template the user cannot read from connector properties and
    /// from callout property and selected-property lists; node properties are not filtered here.
    /// </summary>
    private async Task HideDeniedProperties(UserDto user, List<MapConnectorDto> connectors, List<MapCalloutDto> callouts, CancellationToken ct)
    {
        // Gather unique PropertyTemplateIds from Connectors and Callouts
        var propertyIds = new HashSet<string>();
        // Ids are gathered as strings because the access service takes string resource ids; null
        // connectors or data are skipped.
        foreach (var p in connectors.Where(p => p?.Data?.Properties is not null).SelectMany(p => p.Data.Properties))
        {
            propertyIds.Add(p.PropertyTemplateId.ToString());
        }
        // A callout contributes ids from both its property objects and its selected property ids,
        // with either list allowed to be null.
        foreach (var p in callouts.Where(p => p?.Data?.CalloutProps?.Props is not null || p?.Data?.CalloutSelectedProps is not null)
                                  .SelectMany(p => (p.Data?.CalloutProps?.Props?.Select(b => b.Id.ToString()) ?? []).Concat(p.Data?.CalloutSelectedProps?.Select(d => d.ToString()) ?? [])))
        {
            propertyIds.Add(p);
        }

        // With no ids collected the access check is skipped; the empty set then removes nothing,
        // since every list is already without properties.
        IReadOnlyCollection<int> availablePropertyTemplateIds = propertyIds.Count > 0
            ? await accessEvaluationService.FilterReadableResources<int>(user, AccessRuleResourceType.PropertyTemplate, propertyIds, false, ct)
            : [];

        // Filter out inaccessible properties
        foreach (var connector in connectors)
        {
            if (connector?.Data?.Properties is { } props)
            {
                // Removal is by template id, so a connector keeps only properties whose template
                // id the access service returned.
                props.RemoveAll(p => !availablePropertyTemplateIds.Contains(p.PropertyTemplateId));
            }
        }

        foreach (var callout in callouts)
        {
            if (callout.Data?.CalloutProps?.Props is { } props)
            {
                // Callout property objects are matched by their Id, which is the same template id
                // gathered above.
                props.RemoveAll(p => !availablePropertyTemplateIds.Contains(p.Id));
            }
            if (callout.Data?.CalloutSelectedProps is { } selectedProps)
            {
                // Selected property ids are filtered by the same readable set, so a hidden
                // template disappears from both the callout's properties and its selection.
                selectedProps.RemoveAll(p => !availablePropertyTemplateIds.Contains(p));
            }
        }
    }
}
