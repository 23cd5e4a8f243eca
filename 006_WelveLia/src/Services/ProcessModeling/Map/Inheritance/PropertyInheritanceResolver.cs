/*
 * Computes the property list shown for one map node or a batch of nodes, filling templates flagged
 * for inheritance from a node's ancestors and association sources. Map topology comes from the
 * stored map projection when the hot layer reports no pending events, and otherwise from the map
 * aggregate loaded through the repository. In the batch path, a caller-supplied read state
 * replaces both sources. Source node ids are collected first, and their properties are loaded once
 * per map and filtered to the templates valid for each node type. For the Main tree those
 * properties are then actualized. Each template is resolved through the pool and association
 * strategies, and their results are merged into DTOs with list values deduplicated.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

using MapNodeDto = InheritanceDtos.MapNodeDto;
using MapConnectorDto = InheritanceDtos.MapConnectorDto;

/// <summary>
/// Оркестратор наследования свойств.
/// Загружает данные из БД → передаёт стратегиям как чистые данные → собирает результат в DTO.
/// </summary>
public sealed class PropertyInheritanceResolver : IPropertyInheritanceResolver
{
    /// <summary>
    /// Dependencies are assigned once in the constructor. The hot-layer store is optional: when it
    /// is null, no pending-event check runs and the projection is always tried first.
    /// </summary>
    private PSDatabaseContext db;
    private IAggregateRepository<MapAggregate> mapRepository;
    private IDynamicPropertyActualizer dynamicPropertyActualizer;
    private IPropertyTemplateService propertyTemplateService;
    private IHotLayerStore? hotLayerStore;

    public PropertyInheritanceResolver(
        PSDatabaseContext db,
        IAggregateRepository<MapAggregate> mapRepository,
        IDynamicPropertyActualizer dynamicPropertyActualizer,
        IPropertyTemplateService propertyTemplateService,
        IHotLayerStore? hotLayerStore = null)
    {
        this.db = db;
        this.mapRepository = mapRepository;
        this.dynamicPropertyActualizer = dynamicPropertyActualizer;
        this.propertyTemplateService = propertyTemplateService;
        this.hotLayerStore = hotLayerStore;
    }

    /// <summary>
    /// Returns one DTO per template for a single node. It falls back to MapAllToDto, which marks
    /// nothing as inherited, in three cases: no template is flagged for inheritance, the aggregate
    /// cannot be loaded, or the node is found in neither the projection nor the aggregate.
    /// Otherwise the result comes from ResolveFromCache over the whole map topology.
    /// </summary>
    public async Task<List<PropertyWithInheritanceDto>> ResolveAsync(
        Guid mapId, Guid branchId, Guid nodeId,
        List<NodePropertyState> directProperties,
        List<PropertyTemplateInfo> templates, CancellationToken ct,
        TreeType treeType = TreeType.Main, int? publishedVersionNumber = null)
    {
        var hasPendingEvents = false;

        // Pending hot-layer events are checked only for the Main tree. When events exist, the
        // projection query is skipped and the node must be found through the aggregate below.
        if (treeType == TreeType.Main && hotLayerStore is not null)
            hasPendingEvents = await hotLayerStore.HasEventsAsync(mapId, branchId, ct);

        var inheritanceTemplateIds = templates
            .Where(t => t.IsInheritance)
            .Select(t => t.PropertyTemplateId)
            .ToHashSet();

        if (inheritanceTemplateIds.Count == 0)
            return MapAllToDto(directProperties, templates);

        var nodes = new List<MapNodeDto>();
        var connectors = new List<MapConnectorDto>();
        MapNodeDto? currentNode = null;

        if (!hasPendingEvents)
        {
            // AsNoTracking keeps the projection row out of the change tracker, since nothing here
            // writes it back. The first row matching the map and branch is used.
            var proj = await db.MapProjections.AsNoTracking()
                .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);

            if (proj is not null)
            {
                var projNode = proj.Nodes.FirstOrDefault(n => n.Id == nodeId);

                // If the projection exists but lacks the node, currentNode stays null and the
                // aggregate path runs instead.
                if (projNode is not null)
                {
                    currentNode = new MapNodeDto(projNode.Id, projNode.Data.GroupId, projNode.Type, projNode.Data.ReferencedMapId);
                    nodes = proj.Nodes.Select(x => new MapNodeDto(x.Id, x.Data.GroupId, x.Type, x.Data.ReferencedMapId)).ToList();
                    connectors = proj.Connectors.Select(x => new MapConnectorDto(x.Id, x.Source, x.Target, x.Data.ConnectionType, x.Data.LineStyle, x.Data.MarkerEnd, x.Data.MarkerStart)).ToList();
                }
            }
        }

        if (currentNode is null)
        {
            // The aggregate is loaded with long.MaxValue as the third argument, as at every
            // repository load in this class. Aggregate connectors have no line style or markers,
            // so those fields become empty strings.
            var map = await mapRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);
            if (map is null) return MapAllToDto(directProperties, templates);

            var aggNode = map.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
            if (aggNode is not null)
            {
                currentNode = new MapNodeDto(aggNode.NodeId, aggNode.GroupId, aggNode.Type, aggNode.ReferencedMapId);
                nodes = map.Nodes.Select(x => new MapNodeDto(x.NodeId, x.GroupId, x.Type, x.ReferencedMapId)).ToList();
                connectors = map.Connectors.Select(x => new MapConnectorDto(x.ConnectorId, x.FromNodeId, x.ToNodeId, x.Type, "", "", "")).ToList();
            }
        }

        if (currentNode is null)
            return MapAllToDto(directProperties, templates);

        // Собираем union ID предков (пул + ассоциации) для батч-загрузки свойств
        var potentialSourceNodeIds = CollectPotentialSourceIds(currentNode, nodes, connectors);

        // Only ancestor and association source ids are loaded here, then actualized when the tree
        // is Main. The current node's own values arrive through directProperties.
        var nodeProperties = await LoadPropertiesBatchAsync(
            mapId, branchId, potentialSourceNodeIds, ct,
            treeType, publishedVersionNumber);

        return ResolveFromCache(currentNode, directProperties, templates, inheritanceTemplateIds,
            nodes, connectors, nodeProperties);
    }

    /// <summary>
    /// This overload passes no read states, so every map goes through the hot-layer check and then
    /// the projection or aggregate load.
    /// </summary>
    public Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchAsync(
        IReadOnlyList<InheritanceBatchRequest> requests,
        List<PropertyTemplateInfo> templates, CancellationToken ct,
        TreeType treeType = TreeType.Main,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId = null)
        => ResolveBatchCoreAsync(requests, templates, ct, treeType, publishedVersionByMapId, null);

    /// <summary>
    /// Read states are keyed by map and branch. For their maps they supply topology and properties,
    /// which skips the hot-layer check, the projection query and the aggregate load.
    /// </summary>
    public Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchAsync(
        IReadOnlyList<InheritanceBatchRequest> requests,
        List<PropertyTemplateInfo> templates, CancellationToken ct,
        TreeType treeType,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>? readStates)
        => ResolveBatchCoreAsync(requests, templates, ct, treeType, publishedVersionByMapId, readStates);

    /// <summary>
    /// Requests are grouped by map and branch, so topology loading, property loading and
    /// actualization happen once per map rather than once per request. The result is keyed by each
    /// request's Key; if two requests share a Key, the later one overwrites the earlier.
    /// </summary>
    private async Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchCoreAsync(
        IReadOnlyList<InheritanceBatchRequest> requests,
        List<PropertyTemplateInfo> templates, CancellationToken ct,
        TreeType treeType,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>? readStates)
    {
        var result = new Dictionary<Guid, List<PropertyWithInheritanceDto>>(requests.Count);
        if (requests.Count == 0) return result;

        var inheritanceTemplateIds = templates
            .Where(t => t.IsInheritance)
            .Select(t => t.PropertyTemplateId)
            .ToHashSet();

        // Без НСВ — все запросы возвращают свои direct-свойства как есть, без обращения к БД.
        if (inheritanceTemplateIds.Count == 0)
        {
            foreach (var req in requests)
                result[req.Key] = MapAllToDto(req.DirectProperties, templates);
            return result;
        }

        var requestsByMap = requests
            .GroupBy(r => (r.MapId, r.BranchId))
            .ToDictionary(g => g.Key, g => g.ToList());

        var mapKeys = requestsByMap.Keys.ToList();
        // Keys that have a read state are excluded here, so they never reach the hot-layer check
        // or the topology loader. Their topology is filled in by the loop that follows.
        var missingMapKeys = mapKeys.Where(key => readStates?.ContainsKey(key) != true).ToList();

        var mapsWithPendingEvents = await CheckHotLayerEventsAsync(missingMapKeys, treeType, ct);

        var topologyByMap = await LoadTopologiesAsync(missingMapKeys, mapsWithPendingEvents, ct);
        foreach (var key in mapKeys)
        {
            if (readStates is not null && readStates.TryGetValue(key, out var state))
            {
                // Read-state keys were never passed to the loader, so this assignment adds their
                // topology rather than replacing a loaded one.
                topologyByMap[key] = MapTopologyFromNodes(state.Nodes, state.Connectors);
            }
        }

        var currentNodeByRequestKey = new Dictionary<Guid, MapNodeDto>(requests.Count);
        var sourceIdsByMap = new Dictionary<(Guid MapId, Guid BranchId), HashSet<Guid>>();

        // First pass: for each request whose map topology loaded and whose node exists, remember
        // the node and merge its source ids into its map's set. Example: nodes X and Y in one map
        // with sources {A, B} and {B, C} produce one set {A, B, C} and one property load for that
        // map.
        foreach (var (mapKey, mapRequests) in requestsByMap)
        {
            if (!topologyByMap.TryGetValue(mapKey, out var topology))
                continue;

            foreach (var request in mapRequests)
            {
                var currentNode = topology.Nodes.FirstOrDefault(n => n.Id == request.NodeId);
                if (currentNode is null)
                    continue;

                currentNodeByRequestKey[request.Key] = currentNode;

                var potentialSourceNodeIds = CollectPotentialSourceIds(
                    currentNode, topology.Nodes, topology.Connectors);
                // A node with no ancestors and no association sources adds no ids. It is still
                // recorded above, so it is resolved later against its map's dictionary or the
                // shared empty one.
                if (potentialSourceNodeIds.Count == 0)
                    continue;

                if (!sourceIdsByMap.TryGetValue(mapKey, out var accumulatedIds))
                {
                    accumulatedIds = [];
                    sourceIdsByMap[mapKey] = accumulatedIds;
                }

                accumulatedIds.UnionWith(potentialSourceNodeIds);
            }
        }

        // All maps are loaded and actualized before any resolution, so every request of a map
        // reads the same actualized dictionary.
        var propertiesByMap = await LoadPropertiesPerMapAsync(
            sourceIdsByMap, treeType, publishedVersionByMapId, ct, readStates);
        await ActualizeBatchAsync(propertiesByMap, treeType, ct, readStates);

        var emptyProps = new Dictionary<Guid, List<NodePropertyState>>();

        // Second pass, in request order. A request whose map topology is missing, or whose node
        // was not found, gets its direct properties mapped with nothing marked as inherited.
        foreach (var request in requests)
        {
            if (!topologyByMap.TryGetValue((request.MapId, request.BranchId), out var topology))
            {
                result[request.Key] = MapAllToDto(request.DirectProperties, templates);
                continue;
            }

            if (!currentNodeByRequestKey.TryGetValue(request.Key, out var currentNode))
            {
                result[request.Key] = MapAllToDto(request.DirectProperties, templates);
                continue;
            }

            // Maps that contributed no source ids were never loaded, so their requests resolve
            // against the shared empty dictionary.
            var nodeProperties = propertiesByMap.TryGetValue((request.MapId, request.BranchId), out var byMap)
                ? byMap
                : emptyProps;

            result[request.Key] = ResolveFromCache(
                currentNode, request.DirectProperties, templates, inheritanceTemplateIds,
                topology.Nodes, topology.Connectors, nodeProperties);
        }

        return result;
    }

    /// <summary>
    /// Актуализирует вычисляемые динамические свойства для всех карт батча. Только для Main Tree.
    /// Карты из readStates актуализируются одним пакетным вызовом, остальные — по одной карте.
    /// </summary>
    private async Task ActualizeBatchAsync(
        Dictionary<(Guid MapId, Guid BranchId), Dictionary<Guid, List<NodePropertyState>>> propertiesByMap,
        TreeType treeType, CancellationToken ct,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>? readStates = null)
    {
        // Non-Main trees skip actualization entirely, and maps whose loaded dictionary holds no
        // properties are skipped too.
        if (treeType != TreeType.Main)
            return;

        var batches = new List<DynamicPropertyBatch>();
        foreach (var (mapKey, byNode) in propertiesByMap)
        {
            if (byNode.Count == 0)
                continue;

            var allProperties = byNode.Values.SelectMany(x => x).ToList();
            if (allProperties.Count == 0)
                continue;

            // Read-state maps are gathered with the distinct node types of their state and
            // actualized in one ActualizeBatchAsync call after the loop. All other maps are
            // actualized one at a time with their own map and branch ids.
            if (readStates is not null && readStates.TryGetValue(mapKey, out var state))
            {
                batches.Add(new DynamicPropertyBatch(
                    allProperties,
                    state.Nodes.Select(node => node.Type).Distinct().ToArray()));
                continue;
            }

            await dynamicPropertyActualizer.ActualizeAsync(allProperties, mapKey.MapId, mapKey.BranchId, ct);
        }

        if (batches.Count > 0)
            await dynamicPropertyActualizer.ActualizeBatchAsync(batches, ct);
    }

    private async Task<Dictionary<(Guid MapId, Guid BranchId), Dictionary<Guid, List<NodePropertyState>>>> LoadPropertiesPerMapAsync(
        Dictionary<(Guid MapId, Guid BranchId), HashSet<Guid>> sourceIdsByMap,
        TreeType treeType, IReadOnlyDictionary<Guid, int>? publishedVersionByMapId, CancellationToken ct,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>? readStates = null)
    {
        var result = new Dictionary<(Guid MapId, Guid BranchId), Dictionary<Guid, List<NodePropertyState>>>(sourceIdsByMap.Count);
        // This cache of template ids per TemplateScope is shared across all maps in the call, but
        // only the read-state path uses it. The event-store path fetches templates for each node.
        var templateBindings = new Dictionary<TemplateScope, HashSet<int>>();

        foreach (var (mapKey, nodeIds) in sourceIdsByMap)
        {
            int? effectiveVersion = null;
            // The published version is looked up by map id alone, so every branch of a map gets
            // the same version. A missing entry leaves it null.
            if (publishedVersionByMapId is not null
                && publishedVersionByMapId.TryGetValue(mapKey.MapId, out var mapVersion))
                effectiveVersion = mapVersion;

            result[mapKey] = readStates is not null && readStates.TryGetValue(mapKey, out var state)
                ? await LoadFromReadStateAsync(state, nodeIds, treeType, effectiveVersion, templateBindings, ct)
                : await LoadFromEventStoreBatchAsync(
                    mapKey.MapId, mapKey.BranchId, nodeIds, ct, treeType, effectiveVersion);
        }

        return result;
    }

    /// <summary>
    /// Returns the keys that have pending hot-layer events, calling HasEventsAsync once per key in
    /// sequence. For non-Main trees, or when there is no store, the set is empty and every key goes
    /// to the projection path.
    /// </summary>
    private async Task<HashSet<(Guid MapId, Guid BranchId)>> CheckHotLayerEventsAsync(
        IReadOnlyCollection<(Guid MapId, Guid BranchId)> mapKeys,
        TreeType treeType, CancellationToken ct)
    {
        var result = new HashSet<(Guid MapId, Guid BranchId)>();
        if (treeType != TreeType.Main || hotLayerStore is null)
            return result;

        foreach (var key in mapKeys)
        {
            var hasEvents = await hotLayerStore.HasEventsAsync(key.MapId, key.BranchId, ct);
            if (hasEvents)
                result.Add(key);
        }

        return result;
    }

    private async Task<Dictionary<(Guid MapId, Guid BranchId), MapTopology>> LoadTopologiesAsync(
        IReadOnlyCollection<(Guid MapId, Guid BranchId)> mapKeys,
        HashSet<(Guid MapId, Guid BranchId)> mapsWithPendingEvents,
        CancellationToken ct)
    {
        // Projections are queried once for all map ids that have no pending events, across all
        // their branches. Rows for branches that were not requested are loaded but never read. If
        // a map-branch pair has duplicate rows, the first one is used.
        var fastPathMapIds = mapKeys
            .Where(k => !mapsWithPendingEvents.Contains(k))
            .Select(k => k.MapId)
            .ToHashSet();

        var projectionByKey = fastPathMapIds.Count == 0
            ? new Dictionary<(Guid MapId, Guid BranchId), MapTopology>()
            : (await db.MapProjections.AsNoTracking()
                    .Where(p => fastPathMapIds.Contains(p.MapId))
                    .ToListAsync(ct))
                .GroupBy(p => (p.MapId, p.BranchId))
                .ToDictionary(g => g.Key, g => MapTopologyFromProjection(g.First()));

        var result = new Dictionary<(Guid MapId, Guid BranchId), MapTopology>(mapKeys.Count);

        foreach (var key in mapKeys)
        {
            if (!mapsWithPendingEvents.Contains(key) && projectionByKey.TryGetValue(key, out var topology))
            {
                result[key] = topology;
                continue;
            }

            // Keys that have pending events or no projection row fall back to the aggregate. A key
            // whose aggregate is also missing is left out, and its requests later return their
            // direct properties.
            var map = await mapRepository.LoadAsync(key.MapId, key.BranchId, long.MaxValue, ct);
            if (map is not null)
                result[key] = MapTopologyFromAggregate(map);
        }

        return result;
    }

    private static MapTopology MapTopologyFromProjection(MapProjection projection)
        => MapTopologyFromNodes(projection.Nodes, projection.Connectors);

    /// <summary>
    /// Converts the projection-shaped node and connector DTOs, whose group, reference and style
    /// fields sit under Data, into the flat inheritance DTOs used by the strategies.
    /// </summary>
    private static MapTopology MapTopologyFromNodes(
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto> mapNodes,
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapConnectorDto> mapConnectors)
        => new(
            mapNodes.Select(n => new MapNodeDto(n.Id, n.Data.GroupId, n.Type, n.Data.ReferencedMapId)).ToList(),
            mapConnectors.Select(c => new MapConnectorDto(
                    c.Id, c.Source, c.Target, c.Data.ConnectionType,
                    c.Data.LineStyle, c.Data.MarkerEnd, c.Data.MarkerStart))
                .ToList());

    /// <summary>
    /// Aggregate connectors map ConnectorId, FromNodeId and ToNodeId to id, source and target. Line
    /// style and both markers are set to empty strings.
    /// </summary>
    private static MapTopology MapTopologyFromAggregate(MapAggregate aggregate)
        => new(
            aggregate.Nodes
                .Select(n => new MapNodeDto(n.NodeId, n.GroupId, n.Type, n.ReferencedMapId))
                .ToList(),
            aggregate.Connectors
                .Select(c => new MapConnectorDto(c.ConnectorId, c.FromNodeId, c.ToNodeId, c.Type, "", "", ""))
                .ToList());

    /// <summary>
    /// Produces exactly one DTO per template, in template order. Templates not flagged for
    /// inheritance keep the node's direct value. Flagged templates run through both strategies over
    /// the full topology and the preloaded source properties, and the two results are merged.
    /// </summary>
    internal static List<PropertyWithInheritanceDto> ResolveFromCache(
        MapNodeDto currentNode,
        List<NodePropertyState> directProperties,
        List<PropertyTemplateInfo> templates,
        HashSet<int> inheritanceTemplateIds,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        IReadOnlyDictionary<Guid, List<NodePropertyState>> nodeProperties)
    {
        var result = new List<PropertyWithInheritanceDto>(templates.Count);

        foreach (var template in templates)
        {
            // If the node holds several properties with the same template id, the first one is
            // used.
            var direct = directProperties.FirstOrDefault(p => p.PropertyTemplateId == template.PropertyTemplateId);

            if (!inheritanceTemplateIds.Contains(template.PropertyTemplateId))
            {
                // Не НСВ — собственное свойство узла, наследование не применяется
                result.Add(MapToDto(direct, template, isInherited: false));
                continue;
            }

            // Map and branch ids are set to Guid.Empty here; the strategies receive the node, the
            // full topology and the preloaded property dictionary.
            var input = new InheritanceInput
            {
                MapId = Guid.Empty, BranchId = Guid.Empty,
                CurrentNode = currentNode,
                PropertyTemplateId = template.PropertyTemplateId,
                DirectProperty = direct,
                AllNodes = allNodes,
                AllConnectors = allConnectors,
                NodeProperties = nodeProperties,
            };

            // Both strategies run on the same input. Which of them returned a result decides the
            // source and editability chosen in MergeResults.
            var poolResult = PoolInheritanceStrategy.Resolve(input);
            var assocResult = AssociationInheritanceStrategy.Resolve(input);

            result.Add(MergeResults(direct, template, poolResult, assocResult, NodeTypeHelper.IsRoad(currentNode.Type)));
        }

        // List values are deduplicated, keeping the first occurrence. Catalog rows are compared by
        // the string of their main field value, org-structure entries by MainValue joined with
        // every additional value using "|", and files by Name. Example: a file "a.pdf" supplied by
        // both pool and association appears once.
        return result.Select(x => x with
        {
            CatalogRowValues = x.CatalogRowValues?.DistinctBy(c => c?.MainFieldValue.Value?.ToString()).ToList(),
            OrgStructValues = x.OrgStructValues?.DistinctBy(o => o.MainValue + "|" + string.Join("|", o.AdditionalValue)).ToList(),
            FileEntities = x.FileEntities?.DistinctBy(f => f.Name).ToList()
        }).ToList();

    }

    /// <summary>
    /// Резолв наследования для аналитических callout-нод.
    /// Callout-ноды не хранятся в projection — пересчитываются из агрегата карты.
    /// </summary>
    public async Task<Dictionary<Guid, List<PropertyWithInheritanceDto>>> ResolveBatchForCalloutsAsync(
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto> allNodes,
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapConnectorDto> allConnectors,
        Guid mapId, Guid branchId,
        HashSet<Guid> nodeIds,
        List<PropertyTemplateInfo> templates, CancellationToken ct)
    {
        // Every node of the map counts as a potential source, not only ancestors. The load uses
        // the default Main tree, so the loaded properties are actualized.
        var sourceIds = allNodes.Select(n => n.Id).ToHashSet();
        var nodeProperties = await LoadPropertiesBatchAsync(mapId, branchId, sourceIds, ct);
        return ResolveSnapshot(allNodes, allConnectors, nodeIds, templates, nodeProperties);
    }

    /// <summary>
    /// Resolves nodes against a topology and property dictionary supplied by the caller, without
    /// touching the database. Requested ids that are missing from allNodes are absent from the
    /// result.
    /// </summary>
    public Dictionary<Guid, List<PropertyWithInheritanceDto>> ResolveSnapshot(
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto> allNodes,
        IReadOnlyList<WelveLia.Application.DTOs.ProcessModeling.Map.MapConnectorDto> allConnectors,
        IReadOnlySet<Guid> nodeIds,
        List<PropertyTemplateInfo> templates,
        Dictionary<Guid, List<NodePropertyState>> nodeProperties)
    {
        var inheritanceTemplateIds = templates.Where(template => template.IsInheritance)
            .Select(template => template.PropertyTemplateId).ToHashSet();

        var mapNodeDtos = allNodes.Select(x => new MapNodeDto(x.Id, x.Data.GroupId, x.Type, x.Data.ReferencedMapId)).ToList();
        var mapConnectorDtos = allConnectors.Select(x => new MapConnectorDto(
            x.Id, x.Source, x.Target, x.Data.ConnectionType, x.Data.LineStyle, x.Data.MarkerEnd, x.Data.MarkerStart)).ToList();

        var results = new Dictionary<Guid, List<PropertyWithInheritanceDto>>();

        foreach (var nodeId in nodeIds)
        {
            var node = allNodes.FirstOrDefault(n => n.Id == nodeId);
            if (node is null) continue;

            var currentNodeDto = new MapNodeDto(node.Id, node.Data.GroupId, node.Type,
                node.Data.ReferencedMapId);

            // The node's entry in the supplied dictionary serves as its direct properties. A node
            // without an entry gets an empty list, so each of its non-inherited templates maps to
            // a DTO with an empty PropertyId and null values.
            var nodePropertiesForNode = nodeProperties.TryGetValue(nodeId, out var props)
                ? props
                : [];

            var resolved = ResolveFromCache(currentNodeDto, nodePropertiesForNode,
                templates, inheritanceTemplateIds, mapNodeDtos, mapConnectorDtos, nodeProperties);
            results[nodeId] = resolved;
        }

        return results;
    }

    /// <summary>
    /// Builds a dictionary of node id to properties for the requested nodes from a read state.
    /// Nodes with no properties get no entry. The remaining nodes are grouped by type, so template
    /// ids are fetched at most once per scope and reused through the shared cache.
    /// </summary>
    private async Task<Dictionary<Guid, List<NodePropertyState>>> LoadFromReadStateAsync(
        MapReadState state,
        HashSet<Guid> nodeIds,
        TreeType treeType,
        int? publishedVersionNumber,
        Dictionary<TemplateScope, HashSet<int>> templateBindings,
        CancellationToken ct)
    {
        var result = new Dictionary<Guid, List<NodePropertyState>>();

        var entries = state.Nodes
            .Where(node => nodeIds.Contains(node.Id))
            .Select(node => (Node: node, Properties: state.CopyProperties(node.Id)))
            .Where(entry => entry.Properties.Count > 0);

        foreach (var group in entries.GroupBy(entry => entry.Node.Type))
        {
            // For non-Product trees the scope leaves out map id and published version. A template
            // lookup is therefore reused across every map with the same notation, node type and
            // level.
            var scope = new TemplateScope(
                state.Notation,
                group.Key,
                state.Level,
                treeType == TreeType.Product ? state.MapId : Guid.Empty,
                treeType == TreeType.Product ? publishedVersionNumber : null);

            // On a cache miss the service still receives the state's map id and version; a null
            // response counts as no templates, which empties the property lists of that group.
            if (!templateBindings.TryGetValue(scope, out var templateIds))
            {
                var templates = await propertyTemplateService.GetPropertyTemplatesForNodeTypeAsync(
                    state.Notation,
                    group.Key,
                    state.Level,
                    treeType,
                    state.MapId,
                    publishedVersionNumber,
                    ct) ?? [];

                templateIds = templates.Select(template => template.PropertyTemplateId).ToHashSet();
                templateBindings.Add(scope, templateIds);
            }

            foreach (var entry in group)
            {
                // Only properties whose template is valid for the node's type are kept. A node
                // whose properties all fall outside that set gets an empty list.
                result[entry.Node.Id] = entry.Properties
                    .Where(property => templateIds.Contains(property.PropertyTemplateId))
                    .ToList();
            }
        }

        return result;
    }

    /// <summary>
    /// Собирает объединённый набор ID узлов, который понадобится для поиска
    /// по пуловой и ассоциационной стратегиям: все groupId-предки + source-узлы
    /// ассоциаций. Передаётся в LoadPropertiesBatch, чтобы загрузить всё одним запросом.
    /// </summary>
    private static HashSet<Guid> CollectPotentialSourceIds(
        MapNodeDto currentNode,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors)
    {
        var result = new HashSet<Guid>();

        // Пуловая: все предки через groupId.
        var currentGroupId = currentNode.GroupId;
        var poolVisited = new HashSet<Guid>();
        // Walks the group chain upward and adds each group id. Example: the current node is in
        // group B, B is in A, and A has no group, which yields {B, A}. If A pointed back to B, the
        // failed Add on the visited set would stop the walk and prevent an endless loop.
        while (currentGroupId.HasValue && poolVisited.Add(currentGroupId.Value))
        {
            result.Add(currentGroupId.Value);
            var groupNode = allNodes.FirstOrDefault(n => n.Id == currentGroupId.Value);
            // A group id that is missing from the node list is still added before the walk stops.
            if (groupNode is null) break;
            currentGroupId = groupNode.GroupId;
        }

        // Ассоциационная: sourceId любых ассоциационных связей, у которых target = текущий узел.
        foreach (var conn in allConnectors)
        {
            // Only connectors that end at the current node and pass the association check
            // contribute their source node.
            if (conn.TargetId != currentNode.Id) continue;
            if (AssociationInheritanceStrategy.IsAssociationConnectorPublic(conn))
                result.Add(conn.SourceId);
        }

        return result;
    }

    /// <summary>
    /// Загружает свойства одной пачкой за одну загрузку карты.
    /// Возвращает Dictionary&lt;NodeId, List&lt;NodePropertyState&gt;&gt;.
    /// </summary>
    private async Task<Dictionary<Guid, List<NodePropertyState>>> LoadPropertiesBatchAsync(
        Guid mapId, Guid branchId, HashSet<Guid> nodeIds, CancellationToken ct,
        TreeType treeType = TreeType.Main, int? publishedVersionNumber = null)
    {
        // An empty id set returns an empty dictionary without loading the aggregate or running
        // actualization.
        if (nodeIds.Count == 0) return [];

        // Оба трека — из полного потока событий.
        var result = await LoadFromEventStoreBatchAsync(mapId, branchId, nodeIds, ct,
            treeType, publishedVersionNumber);

        // Actualization runs on the loaded lists for the Main tree, so callers receive the
        // actualized properties.
        await ActualizeIfAnalyticAsync(treeType, mapId, branchId, result, ct);

        return result;
    }

    /// <summary>
    /// Догоняет вычисляемые динамические свойства на момент чтения (только для Main Tree).
    /// </summary>
    private async Task ActualizeIfAnalyticAsync(
        TreeType treeType, Guid mapId, Guid branchId,
        Dictionary<Guid, List<NodePropertyState>> result, CancellationToken ct)
    {
        // Only the Main tree with at least one loaded node is actualized, and all node lists are
        // flattened into one call for the map.
        if (treeType != TreeType.Main || result.Count == 0)
            return;

        var allProperties = result.Values.SelectMany(x => x).ToList();
        await dynamicPropertyActualizer.ActualizeAsync(allProperties, mapId, branchId, ct);
    }

    private async Task<Dictionary<Guid, List<NodePropertyState>>> LoadFromEventStoreBatchAsync(
        Guid mapId, Guid branchId,
        HashSet<Guid> nodeIds,
        CancellationToken ct,
        TreeType treeType = TreeType.Main,
        int? publishedVersionNumber = null)
    {
        // Loads the whole aggregate and then filters its nodes. A missing aggregate yields an
        // empty dictionary rather than an error.
        var map = await mapRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);
        if (map is null) return [];

        var result = new Dictionary<Guid, List<NodePropertyState>>();

        foreach (var node in map.Nodes)
        {
            if (!nodeIds.Contains(node.NodeId)) continue;

            var nodeProperties = node.Properties;
            // Nodes with null or empty property lists get no entry in the result.
            if (nodeProperties is not null && nodeProperties.Count > 0)
            {
                // Templates are fetched for each matching node without caching, using the map's
                // notation and level together with the node's type.
                var nodePropertyTemplates = await propertyTemplateService.GetPropertyTemplatesForNodeTypeAsync(
                    map.Notation,
                    node.Type,
                    map.Level,
                    treeType,
                    mapId,
                    publishedVersionNumber,
                    ct) ?? [];

                // OfType drops any element that is not a NodePropertyState before the template
                // filter applies.
                var nodeProps = node.Properties.OfType<NodePropertyState>()
                    .Where(x => nodePropertyTemplates.Select(t => t.PropertyTemplateId).Contains(x.PropertyTemplateId))
                    .ToList();

                result[node.NodeId] = nodeProps;
            }
        }

        return result;
    }

    /// <summary>
    /// Combines the pool and association results for one template. If neither found a source, the
    /// node's own value is returned with nothing marked as inherited. Otherwise the DTO is marked
    /// inherited, and the values of both results are concatenated, pool first.
    /// </summary>
    private static PropertyWithInheritanceDto MergeResults(NodePropertyState? direct, PropertyTemplateInfo template,
        InheritanceResult? poolResult, InheritanceResult? assocResult,
        bool isCurrentNodeRoad)
    {
        // Ни пул, ни ассоциация не нашли источник — собственное значение узла
        if (poolResult is null && assocResult is null)
            return MapToDto(direct, template, isInherited: false);

        var values = new List<string>();
        var catalogPropertyValues = new List<CatalogPropertyDto>();
        var orgStructureValues = new List<OrgStructurePropertyDto>();
        var fileEntities = new List<FileEntityViewModel>();
        Guid? inheritedFromNodeId = null;
        WelveLia.Domain.ProcessModeling.Enums.InheritanceSourceType? inheritanceSource = null;
        var allowToEdit = true;

        // Example: pool value "x" and association value "y" give Value "x, y". Empty strings are
        // skipped, so with pool "" and association "y" the Value is "y".
        if (poolResult is not null)
        {
            if (!string.IsNullOrEmpty(poolResult.Value)) values.Add(poolResult.Value);
            if (poolResult.CatalogRowValues?.Count > 0)
                catalogPropertyValues.AddRange(poolResult.CatalogRowValues);
            if (poolResult.OrgStructValues?.Count > 0)
                orgStructureValues.AddRange(poolResult.OrgStructValues);
            if (poolResult.FileEntities?.Count > 0)
                fileEntities.AddRange(poolResult.FileEntities);
            inheritedFromNodeId = poolResult.SourceNodeId;
            inheritanceSource = poolResult.SourceType;
            allowToEdit = poolResult.AllowToEdit;
        }

        if (assocResult is not null)
        {
            if (!string.IsNullOrEmpty(assocResult.Value)) values.Add(assocResult.Value);
            if (assocResult.CatalogRowValues?.Count > 0)
                catalogPropertyValues.AddRange(assocResult.CatalogRowValues);
            if (assocResult.OrgStructValues?.Count > 0)
                orgStructureValues.AddRange(assocResult.OrgStructValues);
            if (assocResult.FileEntities?.Count > 0)
                fileEntities.AddRange(assocResult.FileEntities);
            // The pool's source node and type are kept. The association fills them only when the
            // pool result is absent or left them null.
            inheritedFromNodeId ??= assocResult.SourceNodeId;
            inheritanceSource ??= assocResult.SourceType;
            // Any association match makes the property read-only, overriding the pool's
            // AllowToEdit.
            allowToEdit = false;
        }

        // Each value falls back to the direct property's value only when neither strategy supplied
        // any entries. AdditionalValue comes from the direct property in every case.
        return new PropertyWithInheritanceDto
        {
            PropertyId = direct?.PropertyId ?? Guid.Empty,
            PropertyTemplateId = template.PropertyTemplateId,
            Value = values.Count > 0 ? string.Join(", ", values) : direct?.Value,
            AdditionalValue = direct?.AdditionalValue,
            CatalogRowValues = catalogPropertyValues.Count > 0 ? catalogPropertyValues : direct?.CatalogRowValues,
            OrgStructValues = orgStructureValues.Count > 0 ? orgStructureValues : direct?.OrgStructValues,
            FileEntities = fileEntities.Count > 0 ? fileEntities : direct?.FileEntities,
            IsInherited = true,
            InheritedFromNodeId = inheritedFromNodeId,
            InheritanceSource = inheritanceSource,
            IsAllowToEdit = allowToEdit,
        };
    }

    /// <summary>
    /// Maps every template to a non-inherited DTO. When several properties share a template id, the
    /// first one wins. Templates without a property get an empty PropertyId and null values.
    /// </summary>
    internal static List<PropertyWithInheritanceDto> MapAllToDto(
        List<NodePropertyState> properties,
        List<PropertyTemplateInfo> templates)
    {
        var result = new List<PropertyWithInheritanceDto>(templates.Count);
        var byTemplateId = properties.DistinctBy(x => x.PropertyTemplateId).ToDictionary(p => p.PropertyTemplateId, p => p);

        foreach (var template in templates)
        {
            byTemplateId.TryGetValue(template.PropertyTemplateId, out var prop);
            result.Add(MapToDto(prop, template, isInherited: false));
        }

        return result;
    }

    /// <summary>
    /// Copies the property's fields into the DTO, using Guid.Empty and null values when prop is
    /// null. Inheritance fields come from the arguments, and editing is allowed by default.
    /// </summary>
    internal static PropertyWithInheritanceDto MapToDto(
        NodePropertyState? prop,
        PropertyTemplateInfo template,
        bool isInherited,
        Guid? inheritedFromNodeId = null,
        WelveLia.Domain.ProcessModeling.Enums.InheritanceSourceType? inheritanceSource = null,
        bool allowToEdit = true)
    {
        return new PropertyWithInheritanceDto
        {
            PropertyId = prop?.PropertyId ?? Guid.Empty,
            PropertyTemplateId = template.PropertyTemplateId,
            Value = prop?.Value,
            AdditionalValue = prop?.AdditionalValue,
            CatalogRowValues = prop?.CatalogRowValues,
            OrgStructValues = prop?.OrgStructValues,
            FileEntities = prop?.FileEntities,
            IsInherited = isInherited,
            InheritedFromNodeId = inheritedFromNodeId,
            InheritanceSource = inheritanceSource,
            IsAllowToEdit = allowToEdit,
        };
    }

    /// <summary>
    /// The flattened nodes and connectors of one map, shared by every request of that map in a
    /// batch.
    /// </summary>
    private sealed record MapTopology(List<MapNodeDto> Nodes, List<MapConnectorDto> Connectors);

    /// <summary>
    /// As a record struct it compares by value, so equal scopes hit the same template cache entry.
    /// </summary>
    private readonly record struct TemplateScope(
        string Notation,
        string NodeType,
        int Level,
        Guid MapId,
        int? PublishedVersion);
}
