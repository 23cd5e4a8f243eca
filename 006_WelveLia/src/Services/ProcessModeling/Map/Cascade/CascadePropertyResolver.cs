using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Shared.Enums;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.InputModels;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map.Cascade;

/// <summary>
/// Processes cascade logic independently.
/// </summary>
public sealed class CascadePropertyResolver : ICascadePropertyResolver
{
    private readonly ICascadeQueries _queries;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly ILogger<CascadePropertyResolver> _logger;
    private readonly IAggregateRepository<MapAggregate> _mapRepository;
    private readonly IDynamicPropertyActualizer _actualizer;
    private readonly IHotLayerStore? _hotLayerStore;

    /// <summary>
    /// Initializes a new instance of the <see cref="CascadePropertyResolver"/> class.
    /// </summary>
    /// <param name="queries">Cascade SQL query service.</param>
    /// <param name="accessEvaluationService">Access rule evaluation service.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="mapRepository">Map aggregate repository for Hot Layer support.</param>
    /// <param name="actualizer">Dynamic property actualizer.</param>
    /// <param name="hotLayerStore">Optional Hot Layer store for branch-level parallel work detection.</param>
    public CascadePropertyResolver(
        ICascadeQueries queries,
        IAccessEvaluationService accessEvaluationService,
        ILogger<CascadePropertyResolver> logger,
        IAggregateRepository<MapAggregate> mapRepository,
        IDynamicPropertyActualizer actualizer,
        IHotLayerStore? hotLayerStore = null)
    {
        _queries = queries;
        _accessEvaluationService = accessEvaluationService;
        _logger = logger;
        _mapRepository = mapRepository;
        _actualizer = actualizer;
        _hotLayerStore = hotLayerStore;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<CascadePropertyValue>> GetCascadeValuesAsync(
        Guid mapId,
        UserDto user,
        CancellationToken ct,
        TreeType treeType = TreeType.Analytic)
    {
        // The relations are computed and then discarded here.
        var (values, _) = await GetCascadeValuesWithRelationsAsync(mapId, user, ct, treeType)
            .ConfigureAwait(false);
        return values;
    }

    /// <inheritdoc />
    public async Task<(IReadOnlyCollection<CascadePropertyValue> Values, IReadOnlyCollection<CascadeNodeRelation> Relations)> GetCascadeValuesWithRelationsAsync(
        Guid mapId,
        UserDto user,
        CancellationToken ct,
        TreeType treeType = TreeType.Analytic)
    {
        // 1. Get map hierarchy for LTree prefix
        var hierarchy = await _queries.FindHierarchyByMapIdAsync(mapId, treeType, ct)
            .ConfigureAwait(false);
        // A map with no hierarchy row in this tree type has nothing to cascade.
        if (hierarchy is null)
        {
            return ([], []);
        }

        // 2. Load all published maps in subtree (sorted by path)
        var subtreeHierarchies = await GetSubtreeHierarchiesAsync(
            hierarchy.Path, user, treeType, ct).ConfigureAwait(false);

        // This is empty both when the subtree is empty and when none of its maps is readable.
        if (subtreeHierarchies.Count == 0)
        {
            return ([], []);
        }

        // 3. Build full numbers for all maps in subtree using path-based numbering.
        var fullNumberByMapId = await BuildFullNumbersAsync(subtreeHierarchies, treeType, ct)
            .ConfigureAwait(false);

        // 4. Resolve effective branches (draft or latest published) for each map in subtree
        var effectiveStates = await GetMapEffectiveStatesAsync(
            subtreeHierarchies, fullNumberByMapId, treeType, ct)
            .ConfigureAwait(false);

        // Maps with neither a draft nor a published version produce no state, so a subtree made
        // only of such maps ends here.
        if (effectiveStates.Count == 0)
        {
            return ([], []);
        }

        // 5. Resolve references recursively: find maps linked via Reference nodes
        //    that are NOT part of the host subtree and add them into the state pool.
        var aggregateCache = new AggregateCache(_mapRepository);
        // The same cache is passed on to the draft node loading later, so an aggregate restored
        // while collecting reference seeds is not restored again. This call also adds numbers for
        // referenced subtrees into fullNumberByMapId.
        var refResolution = await ResolveReferencesAsync(
            effectiveStates, fullNumberByMapId, user, treeType, aggregateCache, ct)
            .ConfigureAwait(false);
        
        var allStates = effectiveStates.Concat(refResolution.AdditionalStates).ToList();

        // Product mode branches off only after reference resolution, so maps reached through
        // references get their own per-map config as well.
        if (treeType == TreeType.Product)
        {
            // PRODUCT MODE: Pre-compute per-map config (deduplicates DB calls for shared children)

            // 1. Build dictionary: mapId → MapCascadeConfig
            //    Children appear in N parent maps → computed ONCE
            var configByMap = await BuildProductCascadeConfigAsync(allStates, user, ct).ConfigureAwait(false);
            // Without any readable, visible cascade snapshot in any map, nothing can be matched,
            // and the result is empty even when maps were found.
            if (configByMap.Count == 0) return ([], []);

            // 2. Collect all unique templates across all maps for later value grouping
            var allTemplates = configByMap.Values
                .SelectMany(c => c.Templates)
                .DistinctBy(t => t.PropertyTemplateId)
                .ToList();

            // 3. Fetch cascade values for published maps from snapshot table
            var publishedStates = allStates.Where(s => s.IsLatestPublished).ToList();
            // In product mode every state carries LatestPublishedVersionNumber, so this list holds
            // all of allStates.
            var productNodes = await GetNodesFromProductMapsAsync(
                publishedStates, configByMap, refResolution.AttributionByRefMapId, ct)
                .ConfigureAwait(false);

            if (productNodes.Count == 0) return ([], []);

            var cellValues = BuildCascadeCells(productNodes, allTemplates);
            if (cellValues.Length == 0) return ([], []);

            var relations = BuildRelations(productNodes, refResolution.AttributionByRefMapId);
            return (cellValues, relations);
        }

        // Analytic / Operational Tree: original logic
        // 5. Resolve cascade templates using hierarchy-wide node type union
        var templates = await GetCascadePropertyTemplatesAsync(user, ct)
            .ConfigureAwait(false);
        if (templates.Count == 0)
        {
            return ([], []);
        }

        // In analytic mode one template set applies to every map in the pool, unlike product mode,
        // where each map has its own config.
        var allCascadeNodeTypeIds = templates
            .SelectMany(t => t.NodeTemplateIds)
            .ToHashSet();

        // The result maps each node template id to its node type name. Its values become the set
        // of node types to scan.
        var nodeTypes = await _queries.LoadNodeTemplateToTypeMapAsync(allCascadeNodeTypeIds, ct)
            .ConfigureAwait(false);
        var cascadeNodeTypes = nodeTypes.Values.ToHashSet();
        if (cascadeNodeTypes.Count == 0)
        {
            return ([], []);
        }

        // This inverts the mapping into type name → node template ids. For example, {4: "T", 9:
        // "T"} becomes {"T": {4, 9}}. The values are node template ids, not property template ids.
        var typeToIds = nodeTypes
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToHashSet());

        // 6. Branch-priority split for analytic mode:
        //    Draft branches → projection via DRAFT SQL path (branch_id = draft)
        //    LP-only branches → aggregate restore (only LP data is visible without draft)
        var draftMaps = allStates.Where(s => s.IsDraft).ToList();
        var cascadeNodes = await GetNodesFromDraftMapsAsync(
            draftMaps, cascadeNodeTypes, typeToIds, templates,
            refResolution.AttributionByRefMapId, aggregateCache, ct)
            .ConfigureAwait(false);

        if (cascadeNodes.Count == 0)
        {
            return ([], []);
        }

        var cells = BuildCascadeCells(cascadeNodes, templates);
        // Relations are built only when at least one cell survives, so relations never appear
        // without values.
        var analyticRelations = cells.Length > 0
            ? BuildRelations(cascadeNodes, refResolution.AttributionByRefMapId)
            : Array.Empty<CascadeNodeRelation>();
        return (cells, analyticRelations);
    }

    /// <summary>
    /// Returns cascade templates readable by the given user.
    /// Checks both PropertyTemplate resource access and owning DataSet resource access.
    /// </summary>
    private async Task<IReadOnlyCollection<CascadePropertyTemplateInfo>> GetCascadePropertyTemplatesAsync(
        UserDto user,
        CancellationToken ct)
    {
        var templates = await _queries.LoadCascadeTemplatesAsync(ct)
            .ConfigureAwait(false);
        if (templates.Count == 0)
        {
            return templates;
        }

        // Batch check 1: PropertyTemplate read access
        var readableTemplates = await _accessEvaluationService.FilterReadableResources<int>(
                user,
                AccessRuleResourceType.PropertyTemplate,
                templates.Select(t => t.PropertyTemplateId.ToString()).ToArray(),
                isTreeOperation: false, cancellationToken: ct)
            .ConfigureAwait(false);

        // Batch check 2: Owning DataSet read access
        var readableDataSets = await _accessEvaluationService.GetOperationsOnResources(
                user,
                AccessRuleResourceType.DataSet,
                templates.Select(t => t.DataSetId.ToString()).ToArray(),
                cToken: ct)
            .ConfigureAwait(false);

        // A template is kept only when its id is readable and its data set appears in the returned
        // operations. Any entry for the data set counts.
        return templates
            .Where(t => readableTemplates.Contains(t.PropertyTemplateId)
                        && readableDataSets.ContainsKey(t.DataSetId.ToString()))
            .ToList();
    }

    /// <summary>
    /// Loads all maps in the LTree subtree and filters by access.
    /// </summary>
    private async Task<IReadOnlyList<SubtreeMapInfo>> GetSubtreeHierarchiesAsync(
        LTree rootPath,
        UserDto user,
        TreeType treeType,
        CancellationToken ct)
    {
        var subtreeAll = await _queries.LoadSubtreesByRootPathsAsync([rootPath], treeType, ct)
            .ConfigureAwait(false);

        if (subtreeAll.Count == 0)
        {
            return [];
        }

        // Batch check Map read access
        var subtreeMapIds = subtreeAll.Select(s => s.MapId.ToString()).ToArray();
        // Each map is checked on its own, so an unreadable ancestor does not hide readable
        // descendants.
        var readableMaps = await _accessEvaluationService.FilterReadableResources<Guid>(
                user, AccessRuleResourceType.Map, subtreeMapIds, isTreeOperation: false, cancellationToken: ct)
            .ConfigureAwait(false);

        // Filter to readable maps
        return subtreeAll
            .Where(s => readableMaps.Contains(s.MapId))
            .ToList();
    }

    /// <summary>
    /// For each map in the subtree, determines effective branch state:
    /// draft (if exists) or latest published branch.
    /// Hot Layer awareness: if a draft branch has uncommitted events in Redis,
    /// it is flagged for aggregate-based state resolution.
    /// </summary>
    private async Task<IReadOnlyList<MapEffectiveState>> GetMapEffectiveStatesAsync(
        IReadOnlyList<SubtreeMapInfo> subtreeMaps,
        IReadOnlyDictionary<Guid, string> fullNumberByMapId,
        TreeType treeType,
        CancellationToken ct)
    {
        // Product Mode: Branch-free - use PublishedVersions directly
        if (treeType == TreeType.Product)
        {
            return await GetMapEffectiveStatesForProductAsync(subtreeMaps, fullNumberByMapId, ct)
                .ConfigureAwait(false);
        }

        // Analytic/Operational Mode: draft-aware branch resolution
        return await GetMapEffectiveStatesForAnalyticAsync(subtreeMaps, fullNumberByMapId, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Analytic mode: resolves effective branch per map — draft branch or latest published.
    /// Hot Layer aware: checks Redis stream for uncommitted draft events.
    /// </summary>
    private async Task<IReadOnlyList<MapEffectiveState>> GetMapEffectiveStatesForAnalyticAsync(
        IReadOnlyList<SubtreeMapInfo> subtreeMaps,
        IReadOnlyDictionary<Guid, string> fullNumberByMapId,
        CancellationToken ct)
    {
        var mapIds = subtreeMaps.Select(m => m.MapId).ToList();

        // One query: map_id -> draft branch_id (latest draft, not deleted)
        var draftBranches = await _queries.LoadLatestDraftBranchesAsync(mapIds, ct).ConfigureAwait(false);

        // Maps without draft -> find latest published via map_published_versions
        var mapsWithPublished = mapIds.Where(id => !draftBranches.ContainsKey(id)).ToList();

        var latestPublished = new Dictionary<Guid, (int Version, Guid SourceBranchId)>();
        // Maps that have a draft never query published versions, so the draft always takes
        // priority.
        if (mapsWithPublished.Count > 0)
        {
            var allPublishedVersions = await _queries.LoadPublishedVersionsAsync(mapsWithPublished, ct).ConfigureAwait(false);
            foreach (var group in allPublishedVersions.GroupBy(pv => pv.MapId))
            {
                // The highest PublishedVersionNumber wins.
                var latestSnapshot = group.OrderByDescending(pv => pv.PublishedVersionNumber).First();
                latestPublished[group.Key] = (latestSnapshot.PublishedVersionNumber, latestSnapshot.SourceBranchId);
            }
        }

        // --- Hot Layer: check which draft branches have uncommitted events ---
        var hotLayerMapIds = new HashSet<Guid>();
        // Without a store, no map is flagged, and every draft goes through the projection path.
        if (_hotLayerStore is not null)
        {
            foreach (var (mapIdEntry, branchIdEntry) in draftBranches)
            {
                // On failure the flag stays false and that map is read from the projection.
                try
                {
                    var hasEvents = await _hotLayerStore.HasEventsAsync(mapIdEntry, branchIdEntry, ct)
                        .ConfigureAwait(false);
                    if (hasEvents)
                    {
                        hotLayerMapIds.Add(mapIdEntry);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to check Hot Layer for Map {MapId}, Branch {BranchId}. Will use projection.",
                        mapIdEntry, branchIdEntry);
                }
            }
        }

        // Merge: map states with effective branch or published branch
        var result = new List<MapEffectiveState>();
        foreach (var map in subtreeMaps)
        {
            // A map missing from the numbering gets an empty number, which is emitted as null
            // later.
            var number = fullNumberByMapId.TryGetValue(map.MapId, out var num) ? num : string.Empty;

            // A map with neither a draft nor a published version is left out of the result.
            if (draftBranches.TryGetValue(map.MapId, out var draftBranch))
            {
                result.Add(new MapEffectiveState
                {
                    MapId = map.MapId,
                    Path = map.Path,
                    Title = map.Title,
                    Identifier = map.Identifier,
                    Number = number,
                    EffectiveBranchId = draftBranch,
                    HasHotLayerEvents = hotLayerMapIds.Contains(map.MapId)
                });
            }
            else if (latestPublished.TryGetValue(map.MapId, out var published))
            {
                result.Add(new MapEffectiveState
                {
                    MapId = map.MapId,
                    Path = map.Path,
                    Title = map.Title,
                    Identifier = map.Identifier,
                    Number = number,
                    EffectiveBranchId = published.SourceBranchId,
                    HasHotLayerEvents = false
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Product mode: branch-free resolution via PublishedVersions latest publish.
    /// </summary>
    private async Task<IReadOnlyList<MapEffectiveState>> GetMapEffectiveStatesForProductAsync(
        IReadOnlyList<SubtreeMapInfo> subtreeMaps,
        IReadOnlyDictionary<Guid, string> fullNumberByMapId,
        CancellationToken ct)
    {
        var mapIds = subtreeMaps.Select(m => m.MapId).ToList();

        // Load latest published versions
        var publishedVersions = await _queries.LoadPublishedVersionsAsync(mapIds, ct).ConfigureAwait(false);

        // Find latest published version per map
        var latestPublished = new Dictionary<Guid, (int Version, Guid SourceBranchId)>();
        // Only versions with PublishedAt set count here. The analytic path takes every
        // published-version row regardless of PublishedAt.
        foreach (var group in publishedVersions.Where(pv => pv.PublishedAt.HasValue).GroupBy(pv => pv.MapId))
        {
            var latestSnapshot = group.OrderByDescending(pv => pv.PublishedVersionNumber).First();
            latestPublished[group.Key] = (latestSnapshot.PublishedVersionNumber, latestSnapshot.SourceBranchId);
        }

        var result = new List<MapEffectiveState>();
        foreach (var map in subtreeMaps)
        {
            // Maps with no published version are left out, so draft-only maps are invisible in
            // product mode.
            if (latestPublished.TryGetValue(map.MapId, out var published))
            {
                var number = fullNumberByMapId.TryGetValue(map.MapId, out var num) ? num : string.Empty;
                result.Add(new MapEffectiveState
                {
                    MapId = map.MapId,
                    Path = map.Path,
                    Title = map.Title,
                    Identifier = map.Identifier,
                    Number = number,
                    LatestPublishedVersionNumber = published.Version,
                    PublishedSourceBranchId = published.SourceBranchId
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Builds full process numbers for all maps in the subtree using
    /// hierarchy-aware path-based auto-numbering (same algorithm as the map view).
    /// Loads the full hierarchy context (ancestors + target maps) and computes:
    /// ordinal per level → identifier → AutoIdentifier → ProcessNumber.
    /// </summary>
    private async Task<Dictionary<Guid, string>> BuildFullNumbersAsync(
        IReadOnlyList<SubtreeMapInfo> subtree,
        TreeType treeType,
        CancellationToken ct)
    {
        if (subtree.Count == 0)
        {
            return [];
        }

        // Collect all MapIds we already know about
        var knownMapIds = new HashSet<Guid>();
        foreach (var map in subtree)
        {
            // Every GUID on each path is collected, so ancestors above the subtree root are also
            // loaded and numbers start from the tree root.
            foreach (var id in map.Path.SplitIntoGuid())
            {
                knownMapIds.Add(id);
            }
        }

        var contextHierarchies = await _queries.LoadHierarchiesByMapIdsAsync(knownMapIds, treeType, ct)
            .ConfigureAwait(false);
        var numberingContext = contextHierarchies.ToList();

        // Sibling rows are needed because a map's ordinal at each level depends on its siblings.
        var expandedContext = await _queries.LoadSiblingsForNumberingAsync(
                numberingContext.Select(h => h.Path).ToList(), treeType, ct)
            .ConfigureAwait(false);

        // DistinctBy keeps the first occurrence, so context rows win over sibling copies. It also
        // keeps the ToDictionary calls below from throwing on duplicate ids.
        var allHierarchies = numberingContext
            .Concat(expandedContext)
            .DistinctBy(h => h.MapId)
            .ToList();

        var levelByMapId = allHierarchies.ToDictionary(h => h.MapId, h => h.Level);
        var identifierByMapId = allHierarchies.ToDictionary(h => h.MapId, h => h.Identifier);
        var autoIdentifierByMapId = TreeQueryService.ComputeAutoIdentifiers(allHierarchies);

        var result = new Dictionary<Guid, string>(subtree.Count);
        foreach (var map in subtree)
        {
            result[map.MapId] = TreeQueryService.ComputeProcessNumber(
                map.Path, map.Level, levelByMapId, identifierByMapId, autoIdentifierByMapId);
        }

        return result;
    }


    #region Product Mode Config (N+1 prevention)

    /// <summary>
    /// Product Mode: fetches cascade templates and node type sets for ALL maps
    /// in the state pool in 2 batch queries.
    ///
    /// The same map can appear in N parent references, but its config
    /// (templates + node types) is computed exactly ONCE here.
    ///
    /// Before: 1000 shared children × 2 DB roundtrips = 2000 roundtrips
    /// After:  2 batch queries total, regardless of N
    /// </summary>
    private async Task<Dictionary<Guid, MapCascadeConfig>> BuildProductCascadeConfigAsync(
        IReadOnlyList<MapEffectiveState> allStates,
        UserDto user,
        CancellationToken ct)
    {
        // Product maps: use PublishedVersions directly (latest published version)
        var productStates = allStates
            .Where(mapState => mapState.IsLatestPublished)
            .ToList();
        // An empty config makes the caller return an empty result.
        if (productStates.Count == 0)
        {
            return [];
        }

        // Collect unique MapIds with their `latest published version`
        var versionByMapId = productStates
            .ToDictionary(
                mapState => mapState.MapId,
                mapState => mapState.LatestPublishedVersionNumber!.Value);
        var publishedMapIds = versionByMapId.Keys.ToList();

        // Single query: load property snapshots only for the latest published version of each map
        var allSnapshots = await _queries
            .LoadPropertyTemplateSnapshotsAsync(publishedMapIds, versionByMapId.Values.Distinct().ToList(), ct)
            .ConfigureAwait(false);

        // Filter: only Cascade templates with Visible=true, only latest published version
        var cascadeSnapshots = allSnapshots
            .Where(snapshot => versionByMapId.TryGetValue(snapshot.MapId, out var v)
                && snapshot.PublishedVersionNumber == v)
            .Where(snapshot => snapshot is not null
                && snapshot.Visible
                && snapshot.DataSetPropertyTemplate is { IsCascade: true }
                && snapshot.DataSetPropertyTemplate.DataSet.PropertyTypeId == snapshot.TypeId)
            .ToList();

        if (cascadeSnapshots.Count == 0)
        {
            return [];
        }

        // Batch access check: templates and owning datasets
        var uniqueTemplateIds = cascadeSnapshots
            .Select(snapshot => snapshot.PropertyTemplateId.ToString())
            .Distinct()
            .ToArray();
        // Access is checked once per distinct template id across all maps, not once per map.
        var readableTemplates = await _accessEvaluationService.FilterReadableResources<int>(
            user, AccessRuleResourceType.PropertyTemplate, uniqueTemplateIds, isTreeOperation: false, cancellationToken: ct)
            .ConfigureAwait(false);

        var uniqueDataSetIds = cascadeSnapshots
            .Select(snapshot => snapshot.DataSetPropertyTemplate!.DataSetId.ToString())
            .Distinct()
            .ToArray();
        // A data set passes when it appears in the returned operations, whatever those operations
        // are.
        var readableDataSets = await _accessEvaluationService.GetOperationsOnResources(
            user, AccessRuleResourceType.DataSet, uniqueDataSetIds, cToken: ct)
            .ConfigureAwait(false);

        var filteredSnapshots = cascadeSnapshots
            .Where(snapshot => readableTemplates.Contains(snapshot.PropertyTemplateId)
                               && readableDataSets.ContainsKey(snapshot.DataSetPropertyTemplate!.DataSetId.ToString()))
            .ToList();

        if (filteredSnapshots.Count == 0)
        {
            return [];
        }

        // Group by MapId → build per-map config
        var result = new Dictionary<Guid, MapCascadeConfig>();

        // Each map gets its own config. Within a map, templates are deduplicated by id and their
        // node template ids are unioned.
        foreach (var snapshotGroup in filteredSnapshots.GroupBy(s => s.MapId))
        {
            var snapshots = snapshotGroup.ToList();

            // Templates: deduplicate by PropertyTemplateId, union NodeTemplateIds
            var templates = snapshots
                .GroupBy(snapshot => snapshot.PropertyTemplateId)
                .Select(snapshotGroup => new CascadePropertyTemplateInfo
                {
                    PropertyTemplateId = snapshotGroup.Key,
                    PropertyTemplateTitle = snapshotGroup.First().DisplayName ?? string.Empty,
                    DataSetId = snapshotGroup.First().DataSetPropertyTemplate!.DataSetId,
                    PropertyTemplateGroupId = snapshotGroup.First().PropertyTemplateGroupId,
                    NodeTemplateIds = snapshotGroup.Select(s => s.NodeTemplateId).Distinct().ToArray()
                })
                .ToList();

            // Node union types: NotationElementName → set of NodeTemplateId (for this map)
            var allNodeTypes = snapshots
                .GroupBy(snapshot => snapshot.NotationElementName)
                .ToDictionary(
                    snapshotGroup => snapshotGroup.Key,
                    snapshotGroup => snapshotGroup.Select(s => s.NodeTemplateId).ToHashSet());

            // TypeToTemplateIds maps a node type name to node template ids, the same shape the
            // analytic path builds.
            result[snapshotGroup.Key] = new MapCascadeConfig
            {
                Templates = templates,
                CascadeTemplateIds = templates.Select(t => t.PropertyTemplateId).ToHashSet(),
                CascadeNodeTypes = snapshots.Select(s => s.NotationElementName).ToHashSet(),
                TypeToTemplateIds = allNodeTypes
            };
        }

        return result;
    }

    /// <summary>
    /// Product mode: fetches cascade values for DIFFERENT maps from SNAPSHOT table.
    /// Grouped by MapId (not flat) because each map has its own config.
    /// </summary>
    private async Task<IReadOnlyList<CascadeNodeProjection>> GetNodesFromProductMapsAsync(
        IReadOnlyList<MapEffectiveState> productMaps,
        IReadOnlyDictionary<Guid, MapCascadeConfig> configByMap,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution,
        CancellationToken ct)
    {
        var mapInfoById = productMaps.ToDictionary(m => m.MapId);

        // SourceBranchId from map_published_versions for matching the projection slices
        var sourceBranchByMapId = productMaps
            .ToDictionary(m => m.MapId, m => m.PublishedSourceBranchId!.Value);

        // Latest published version per map (needed for exact composite PK matching)
        var versionByMapId = productMaps
            .ToDictionary(m => m.MapId, m => m.LatestPublishedVersionNumber!.Value);

        var productMapIds = productMaps.Select(m => m.MapId).ToList();

        // Load projection slices for all source branches (for prop-node detection)
        var allProjections = await _queries.LoadProjectionsAsync(productMapIds, ct).ConfigureAwait(false);

        // Projection slices come back for every branch. Only the slice of the published source
        // branch is kept, and a map without one contributes no nodes.
        var matchedProjections = allProjections
            .Where(p => sourceBranchByMapId.TryGetValue(p.MapId, out var branchId) && p.BranchId == branchId)
            .ToList();

        var nodeInfosByMap = new Dictionary<Guid, List<ProjectionNodeInfo>>();
        var allElementIds = new List<Guid>();

        foreach (var proj in matchedProjections)
        {
            // Maps with no readable cascade snapshot have no config and contribute nothing.
            if (!configByMap.TryGetValue(proj.MapId, out var config))
            {
                continue;
            }

            var cascadeTypedNodes = proj.Nodes
                .Where(n => config.CascadeNodeTypes.Contains(n.Type))
                .ToList();

            if (cascadeTypedNodes.Count == 0)
            {
                continue;
            }

            nodeInfosByMap[proj.MapId] = cascadeTypedNodes
                .Select(n => new ProjectionNodeInfo(proj.MapId, n.Id, n.Type, n.Data.Label, n.Data.NestedMapId))
                .ToList();
            allElementIds.AddRange(cascadeTypedNodes.Select(n => n.Id));
        }

        // No node of a cascade type in any matched slice means no value query is made.
        if (allElementIds.Count == 0)
        {
            return [];
        }

        // Load cascade values from snapshot table for each map
        var cascadeValues = await _queries.LoadProductCascadeValuesAsync(productMapIds, allElementIds, ct)
            .ConfigureAwait(false);

        // Filter: exact match on map+version, then group by MapId
        var filteredValues = cascadeValues
            .Where(v => versionByMapId.TryGetValue(v.MapId, out var ver) && v.PublishedVersionNumber == ver)
            .GroupBy(v => v.MapId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<CascadeValueRow>)g
                .Select(v => new CascadeValueRow(v.MapId, v.ElementId, v.Properties))
                .ToList());

        // Build CascadeNodeProjections per map
        var allProjs = new List<CascadeNodeProjection>();

        // The value query returns rows for every published version of these maps. Only the rows
        // for each map's latest version were kept above. For example, if map A is at version 3 and
        // map B is at version 5, rows for A at 5 and for B at 3 are dropped. A map with no rows at
        // its latest version contributes no nodes.
        foreach (var (productMapId, nodeInfos) in nodeInfosByMap)
        {
            if (!configByMap.TryGetValue(productMapId, out var config)
                || !filteredValues.TryGetValue(productMapId, out var values))
            {
                continue;
            }

            allProjs.AddRange(BuildCascadeNodeProjections(
                values, nodeInfos, mapInfoById,
                config.Templates,
                config.CascadeTemplateIds,
                config.TypeToTemplateIds,
                attribution));
        }

        return allProjs;
    }

    #endregion

    #region Draft Mode Helpers (branch-priority for analytic mode)

    /// <summary>
    /// Analytic mode: fetches cascade projections for draft maps — hot layer (direct state)
    /// or projection SQL (DRAFT_ prefixed values) depending on presence of hot layer events.
    /// This ensures correct branch-priority: drafts see only their own data,
    /// shared LP data is no longer leaked to draft branches.
    /// </summary>
    private async Task<IReadOnlyList<CascadeNodeProjection>> GetNodesFromDraftMapsAsync(
        IReadOnlyList<MapEffectiveState> draftMaps,
        HashSet<string> cascadeNodeTypes,
        Dictionary<string, HashSet<int>> typeToTemplateIds,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution,
        AggregateCache aggregateCache,
        CancellationToken ct)
    {
        // Every draft map is either a hot layer map or a projection map, never both.
        if (draftMaps.Count == 0) return [];

        var mapInfoById = draftMaps.ToDictionary(m => m.MapId);

        // Separate maps by whether they have hot layer events
        var hotLayerMaps = draftMaps.Where(m => m.HasHotLayerEvents).ToList();
        var projectionMaps = draftMaps.Where(m => !m.HasHotLayerEvents).ToList();

        // - Projection maps → SQL with DRAFT_ prefix cascade values (hot layer absent, projection is current)
        // - Hot layer maps  → aggregate state (hot layer overrides projection; uncommitted cascade data must be visible)
        var fromProjections = await GetDraftNodesFromProjectionsAsync(
            projectionMaps, mapInfoById, cascadeNodeTypes, typeToTemplateIds,
            templates, attribution, ct).ConfigureAwait(false);

        var fromHotLayer = await GetDraftNodesFromHotLayerAsync(
            hotLayerMaps, mapInfoById, cascadeNodeTypes, typeToTemplateIds,
            templates, attribution, aggregateCache, ct).ConfigureAwait(false);

        // Cells are sorted later, so putting projection results before hot layer results has no
        // effect on their order.
        return [.. fromProjections, .. fromHotLayer];
    }

    /// <summary>
    /// Analytic mode: fetches cascade nodes for draft maps without hot layer events
    /// using the EXISTING projection SQL with DRAFT_ prefixed cascade values.
    /// Zero aggregate restoration — same proven path as before branch-priority.
    /// </summary>
    private async Task<IReadOnlyList<CascadeNodeProjection>> GetDraftNodesFromProjectionsAsync(
        IReadOnlyList<MapEffectiveState> projectionMaps,
        Dictionary<Guid, MapEffectiveState> mapInfoById,
        HashSet<string> cascadeNodeTypes,
        Dictionary<string, HashSet<int>> typeToTemplateIds,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution,
        CancellationToken ct)
    {
        if (projectionMaps.Count == 0) return [];

        var projMapIds = projectionMaps.Select(m => m.MapId).ToList();
        // EffectiveBranchId is set on every analytic state.
        var projBranchByMapId = projectionMaps.ToDictionary(m => m.MapId, m => m.EffectiveBranchId!.Value);
        var cascadeTemplateIds = templates.Select(t => t.PropertyTemplateId).ToHashSet();

        // Load projection slices: branch-priority — each map returns ONLY its draft branch projection
        var allProjections = await _queries.LoadProjectionsAsync(projMapIds, ct).ConfigureAwait(false);
        // Each map keeps only the slice of its effective branch, so values from other branches of
        // the same map are not mixed in.
        var matchedProjections = allProjections
            .Where(p => projBranchByMapId.TryGetValue(p.MapId, out var b) && p.BranchId == b)
            .ToList();

        var nodeInfos = new List<ProjectionNodeInfo>();
        var allElementIds = new List<Guid>();

        foreach (var proj in matchedProjections)
        {
            var withType = proj.Nodes.Where(n => cascadeNodeTypes.Contains(n.Type)).ToList();
            if (withType.Count == 0) continue;
            nodeInfos.AddRange(withType.Select(n =>
                new ProjectionNodeInfo(proj.MapId, n.Id, n.Type, n.Data.Label, n.Data.NestedMapId)));
            allElementIds.AddRange(withType.Select(n => n.Id));
        }

        if (allElementIds.Count == 0) return [];

        // Load DRAFT_ prefixed cascade values — draft IS projected, no aggregate needed
        var draftBranchIds = new HashSet<Guid>(projBranchByMapId.Values);
        var propertyValues = await _queries.LoadDraftCascadeValuesAsync(
            projMapIds, draftBranchIds, allElementIds, ct).ConfigureAwait(false);

        // Actualize dynamic properties: materialize IsActual/ActualLabel/ActualDateValue
        // (snapshot's shallow clone shared references to DataSetPropertyTemplate objects)
        var allProperties = propertyValues.SelectMany(v => v.Properties.OfType<NodePropertyState>()).ToList();
        if (allProperties.Count > 0)
        {
            // Actualization runs once for the whole batch, before the projections read the
            // properties.
            await _actualizer.ActualizeBatchAsync(allProperties, projMapIds.ToHashSet(), ct)
                .ConfigureAwait(false);
        }

        // Rows from all maps are passed together and are keyed by element id downstream.
        var values = propertyValues.Select(v => new CascadeValueRow(v.MapId, v.ElementId, v.Properties)).ToList();

        return BuildCascadeNodeProjections(values, nodeInfos, mapInfoById, templates,
            cascadeTemplateIds, typeToTemplateIds, attribution);
    }

    /// <summary>
    /// Analytic mode: restores cascade nodes for draft maps with hot layer events
    /// from aggregate state (same as original Draft Mode path).
    /// AggregateCache prevents repeated restores across references.
    /// </summary>
    private async Task<IReadOnlyList<CascadeNodeProjection>> GetDraftNodesFromHotLayerAsync(
        IReadOnlyList<MapEffectiveState> hotLayerMaps,
        Dictionary<Guid, MapEffectiveState> mapInfoById,
        HashSet<string> cascadeNodeTypes,
        Dictionary<string, HashSet<int>> typeToTemplateIds,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution,
        AggregateCache aggregateCache,
        CancellationToken ct)
    {
        if (hotLayerMaps.Count == 0) return [];

        var result = new List<CascadeNodeProjection>();

        foreach (var mapState in hotLayerMaps)
        {
            // A failure skips only this map. The map is not retried through the projection path.
            try
            {
                var aggregate = await aggregateCache.GetOrLoadAsync(
                    mapState.MapId, mapState.EffectiveBranchId!.Value, ct).ConfigureAwait(false);
                if (aggregate is null) continue;

                var allAggProperties = aggregate.Nodes
                    .SelectMany(n => n.Properties ?? []).ToList();
                if (allAggProperties.Count > 0)
                {
                    // This runs per map, on the aggregate's own property objects.
                    await _actualizer.ActualizeBatchAsync(allAggProperties, new HashSet<Guid> { mapState.MapId }, ct)
                        .ConfigureAwait(false);
                }

                result.AddRange(BuildCascadeNodeProjectionsFromAggregate(
                    aggregate, mapState, templates,
                    cascadeNodeTypes, typeToTemplateIds, mapInfoById, attribution));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to load aggregate for cascade Map {MapId}. Skipping.",
                    mapState.MapId);
            }
        }

        return result;
    }

    #endregion

    /// <summary>
    /// Converts cascade property values and projection nodes into CascadeNodeProjections.
    /// Only includes nodes whose type has cascade templates.
    /// Range Mode: resolves current map vs nested map (parent) per node.
    /// </summary>
    private static IReadOnlyList<CascadeNodeProjection> BuildCascadeNodeProjections(
        IReadOnlyList<CascadeValueRow> propertyValues,
        IReadOnlyList<ProjectionNodeInfo> nodeInfos,
        Dictionary<Guid, MapEffectiveState> mapInfoById,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates,
        HashSet<int> cascadeTemplateIds,
        Dictionary<string, HashSet<int>> typeToTemplateIds,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution)
    {

        // Build lookups
        var templateById = templates.ToDictionary(t => t.PropertyTemplateId);
        var valuesByElementId = new Dictionary<Guid, CascadeValueRow>();
        // If two rows share an element id, the later row replaces the earlier one.
        foreach (var row in propertyValues)
        {
            valuesByElementId[row.ElementId] = row;
        }

        var result = new List<CascadeNodeProjection>();

        foreach (var node in nodeInfos)
        {
            // A node is skipped when it has no value row, its type has no node templates, or its
            // map is not in the pool.
            if (!valuesByElementId.TryGetValue(node.NodeId, out var propertyValue)
                || !typeToTemplateIds.TryGetValue(node.Type, out var nodeTypeIds)
                || !mapInfoById.TryGetValue(node.MapId, out var mapState))
            {
                continue;
            }

            // Only cascade properties that have catalog rows
            var cascadeProperties = propertyValue.Properties.OfType<NodePropertyState>()
                .Where(p => cascadeTemplateIds.Contains(p.PropertyTemplateId)
                    && p.CatalogRowValues?.Count > 0)
                .ToList();

            if (cascadeProperties.Count == 0)
            {
                continue;
            }

            var cascadeProps = new List<CascadePropData>();

            foreach (var prop in cascadeProperties)
            {
                if (!templateById.TryGetValue(prop.PropertyTemplateId, out var template))
                {
                    continue;
                }

                // Check this node type is in template
                if (!template.NodeTemplateIds.Any(ntId => nodeTypeIds.Contains(ntId)))
                {
                    continue;
                }

                // Catalog rows from other data sets are dropped, so each property keeps only rows
                // of its template's data set.
                var catalogRows = prop.CatalogRowValues
                    .Where(c => c is not null && c.DataSetId == template.DataSetId)
                    .ToList();

                if (catalogRows.Count == 0)
                {
                    continue;
                }

                cascadeProps.Add(new CascadePropData
                {
                    PropertyTemplateId = prop.PropertyTemplateId,
                    CatalogRows = catalogRows
                });
            }

            if (cascadeProps.Count == 0)
            {
                continue;
            }

            var cascadeNodeValue = BuildCascadeNodeValue(
                node.NodeId, node.Label, node.NestedMapId, mapState, mapInfoById, attribution);

            result.Add(new CascadeNodeProjection
            {
                MapId = mapState.MapId,
                MapPath = mapState.Path,
                CascadeProperties = cascadeProps,
                Node = cascadeNodeValue
            });
        }

        return result;
    }

    /// <summary>
    /// Builds the node value for output: for attributed (referenced) maps, the object number is
    /// the referenced map's own process number and no nested number is set. For all other maps,
    /// the nested number is the drill-down number of the node's nested map.
    /// </summary>
    private static CascadeNodeValue BuildCascadeNodeValue(
        Guid nodeId,
        string label,
        Guid? nestedMapId,
        MapEffectiveState mapState,
        Dictionary<Guid, MapEffectiveState> mapInfoById,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution)
    {
        // Attribution is keyed by the referenced root map only. Maps below that root in the
        // referenced subtree take the regular branch below and get a nested number.
        if (attribution.ContainsKey(mapState.MapId))
        {
            // Referenced map: show own number only
            return new CascadeNodeValue(
                nodeId,
                label ?? string.Empty,
                (string?)null,
                string.IsNullOrEmpty(mapState.Number) ? null : mapState.Number,
                mapState.Title);
        }

        // Regular node: show own number + nested map's own number (drill-down)
        string? nestedNumber = null;
        // The nested map's number is resolved only from the same state pool passed in. A nested
        // map outside it yields a null nested number.
        if (nestedMapId is not null &&
            mapInfoById.TryGetValue(nestedMapId.Value, out var nestedMapState))
        {
            nestedNumber = string.IsNullOrEmpty(nestedMapState.Number)
                ? null : nestedMapState.Number;
        }

        return new CascadeNodeValue(
            nodeId,
            label ?? string.Empty,
            nestedNumber,
            string.IsNullOrEmpty(mapState.Number) ? null : mapState.Number,
            mapState.Title);
    }

    /// <summary>
    /// Analytic/Operational mode: builds cascade node projections directly from a loaded aggregate state (Hot Layer path).
    /// Used when a draft map has uncommitted events — skips DB batch and projection tables.
    /// Returns <see cref="CascadeNodeProjection"/> instances compatible with the SQL path output.
    /// </summary>
    private static IReadOnlyList<CascadeNodeProjection> BuildCascadeNodeProjectionsFromAggregate(
        MapAggregate aggregate,
        MapEffectiveState mapState,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates,
        HashSet<string> cascadeNodeTypes,
        Dictionary<string, HashSet<int>> typeToTemplateIds,
        Dictionary<Guid, MapEffectiveState> allMapStates,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution)
    {
        var templateById = templates.ToDictionary(t => t.PropertyTemplateId);
        var cascadeTemplateIds = templates.Select(t => t.PropertyTemplateId).ToHashSet();

        var result = new List<CascadeNodeProjection>();

        foreach (var node in aggregate.Nodes)
        {
            // Aggregate nodes come unfiltered, unlike projection nodes, so the type filter is
            // applied here.
            if (!cascadeNodeTypes.Contains(node.Type))
            {
                continue;
            }

            if (!typeToTemplateIds.TryGetValue(node.Type, out var nodeTemplateIdsForType))
            {
                continue;
            }

            // Node properties may be null.
            var cascadeProperties = (node.Properties ?? [])
                .OfType<NodePropertyState>()
                .Where(p => cascadeTemplateIds.Contains(p.PropertyTemplateId)
                    && p.CatalogRowValues?.Count > 0)
                .ToList();

            if (cascadeProperties.Count == 0)
            {
                continue;
            }

            var cascadeProps = new List<CascadePropData>();

            foreach (var prop in cascadeProperties)
            {
                if (!templateById.TryGetValue(prop.PropertyTemplateId, out var template))
                {
                    continue;
                }

                if (!template.NodeTemplateIds.Any(ntId => nodeTemplateIdsForType.Contains(ntId)))
                {
                    continue;
                }

                var catalogRows = prop.CatalogRowValues
                    .Where(c => c is not null && c.DataSetId == template.DataSetId)
                    .ToList();

                if (catalogRows.Count == 0)
                {
                    continue;
                }

                cascadeProps.Add(new CascadePropData
                {
                    PropertyTemplateId = prop.PropertyTemplateId,
                    CatalogRows = catalogRows
                });
            }

            if (cascadeProps.Count == 0)
            {
                continue;
            }

            var cascadeNodeValue = BuildCascadeNodeValue(
                node.NodeId, node.Label, node.NestedMapId, mapState, allMapStates, attribution);

            result.Add(new CascadeNodeProjection
            {
                MapId = mapState.MapId,
                MapPath = mapState.Path,
                CascadeProperties = cascadeProps,
                Node = cascadeNodeValue
            });
        }

        return result;
    }

    /// <summary>
    /// Recursively resolves references from the given subtree.
    /// For each Reference node whose target map is NOT in the known set,
    /// loads that map's subtree and adds it to the effective pool.
    /// </summary>
    private async Task<ReferenceResolution> ResolveReferencesAsync(
        IReadOnlyList<MapEffectiveState> directSubtree,
        Dictionary<Guid, string> fullNumberByMapId,
        UserDto user,
        TreeType treeType,
        AggregateCache aggregateCache,
        CancellationToken ct)
    {
        var attribution = new Dictionary<Guid, ReferenceAttribution>();
        var addedStates = new List<MapEffectiveState>();
        var stateByMapId = directSubtree.ToDictionary(state => state.MapId);
        var currentFaces = directSubtree;

        // Frontier BFS: collect references from current faces, expand new targets
        while (currentFaces.Count > 0)
        {
            // Collect reference seeds: (HostMapId, LinkNodeId, ReferencedMapId)
            var seeds = await CollectReferenceSeedsAsync(currentFaces, aggregateCache, ct)
                .ConfigureAwait(false);

            // No reference nodes on the frontier ends the search.
            if (seeds.Count == 0)
            {
                break;
            }

            // Filter: only truly new targets (not in known set + not already in pool)
            var newRefIds = new HashSet<Guid>();
            foreach (var seed in seeds)
            {
                // The first host that reaches a referenced map keeps the attribution, and later
                // hosts pointing at the same map are ignored. Maps that are already in the pool
                // get no attribution at all, even when something references them.
                if (!stateByMapId.ContainsKey(seed.ReferencedMapId)
                    && !attribution.ContainsKey(seed.ReferencedMapId))
                {
                    if (stateByMapId.TryGetValue(seed.HostMapId, out var hostState))
                    {
                        attribution[seed.ReferencedMapId] = new ReferenceAttribution(
                            hostState, seed.LinkNodeId);
                        newRefIds.Add(seed.ReferencedMapId);
                    }
                }
            }

            if (newRefIds.Count == 0)
            {
                break;
            }

            // Access filter: enforce permissions on referenced Maps
            var readableRefIds = await _accessEvaluationService.FilterReadableResources<Guid>(
                user, AccessRuleResourceType.Map,
                newRefIds.Select(id => id.ToString()).ToArray(),
                isTreeOperation: false, cancellationToken: ct)
                .ConfigureAwait(false);
            // Only referenced roots are access-checked here.
            var accessibleRefIds = newRefIds.Intersect(readableRefIds).ToHashSet();

            // Remove inaccessible refs from attribution
            foreach (var removedMapId in newRefIds.Except(accessibleRefIds))
            {
                // A map dropped here is out of attribution but still not in the pool. If a later
                // round meets it again, its access is checked again.
                attribution.Remove(removedMapId);
            }

            if (accessibleRefIds.Count == 0)
            {
                break;
            }

            // Load hierarchies for newly discovered accessible maps
            var refHierarchies = await _queries.LoadHierarchiesByMapIdsAsync(
                accessibleRefIds, treeType, ct).ConfigureAwait(false);

            // Load their subtrees
            var refRootPaths = refHierarchies.Select(hierarchy => hierarchy.Path).ToList();
            var refSubtree = await _queries
                .LoadSubtreesByRootPathsAsync(refRootPaths, treeType, ct)
                .ConfigureAwait(false);

            // Accumulate full numbers from the newly loaded subtrees
            var newNumbers = await BuildFullNumbersAsync(refSubtree, treeType, ct).ConfigureAwait(false);
            foreach (var (mid, num) in newNumbers)
            {
                // TryAdd keeps any number already computed for a map, so numbers from the host
                // subtree win over numbers computed in a referenced subtree's context. This
                // mutates the caller's dictionary, and later steps read it.
                fullNumberByMapId.TryAdd(mid, num);
            }

            // Resolve effective branches for new subtree maps
            var refMapStates = await GetMapEffectiveStatesAsync(
                refSubtree, fullNumberByMapId, treeType, ct).ConfigureAwait(false);

            // Filter: add only NEW states not already present
            var newFaces = new List<MapEffectiveState>();
            foreach (var state in refMapStates)
            {
                // TryAdd means a map already in the pool is never expanded again. That is why the
                // loop ends even when references form a cycle. For example, if A references B and
                // B references A, then A is skipped on the second round and the frontier becomes
                // empty.
                if (stateByMapId.TryAdd(state.MapId, state))
                {
                    newFaces.Add(state);
                }
            }

            addedStates.AddRange(newFaces);
            currentFaces = newFaces;
        }

        return new ReferenceResolution(attribution, addedStates);
    }

    /// <summary>
    /// Collects reference seeds from the given host maps:
    /// (HostMapId, NodeId, ReferencedMapId) for every Reference node.
    ///
    /// Projection mode: load MapNodeDto from the projection of the effective branch.
    /// Hot Layer mode: restore aggregate state and collect references directly.
    /// </summary>
    private async Task<IReadOnlyList<ReferenceSeed>> CollectReferenceSeedsAsync(
        IReadOnlyList<MapEffectiveState> hostCandidates,
        AggregateCache aggregateCache,
        CancellationToken ct)
    {
        if (hostCandidates.Count == 0)
        {
            return [];
        }

        var result = new List<ReferenceSeed>();

        // Split hosts by presence of Hot Layer events
        var projectionCandidates = hostCandidates
            .Where(m => !m.HasHotLayerEvents)
            .ToList();

        var aggregateHosts = hostCandidates
            .Where(m => m.HasHotLayerEvents)
            .ToList();

        // Projection-based: effective draft over latest published
        if (projectionCandidates.Count > 0)
        {
            var projMapIds = projectionCandidates.Select(m => m.MapId).ToList();
            // Product states have no EffectiveBranchId, so they read the published source branch
            // instead.
            var projBranchByMapId = projectionCandidates.ToDictionary(
                m => m.MapId, m => m.EffectiveBranchId ?? m.PublishedSourceBranchId!.Value);
            var allProjections = await _queries.LoadProjectionsAsync(projMapIds, ct).ConfigureAwait(false);
            // Only the effective branch's slice is scanned for reference nodes.
            var matchedProjections = allProjections
                .Where(p => projBranchByMapId.TryGetValue(p.MapId, out var b) && p.BranchId == b)
                .ToList();
            foreach (var proj in matchedProjections)
            {
                foreach (var node in proj.Nodes)
                {
                    if (node.Data.ReferencedMapId.HasValue)
                    {
                        result.Add(new ReferenceSeed(proj.MapId, node.Id, node.Data.ReferencedMapId.Value));
                    }
                }
            }
        }

        // Hot Layer hosts: extract references from restored aggregate
        foreach (var host in aggregateHosts)
        {
            try
            {
                // Only draft states can carry hot layer events, so EffectiveBranchId is set here.
                var agg = await aggregateCache.GetOrLoadAsync(
                    host.MapId, host.EffectiveBranchId!.Value, ct).ConfigureAwait(false);
                if (agg is null) continue;
                foreach (var node in agg.Nodes)
                {
                    if (node.ReferencedMapId.HasValue)
                    {
                        result.Add(new ReferenceSeed(host.MapId, node.NodeId, node.ReferencedMapId.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed aggregate load drops that host's references for this round.
                _logger.LogWarning(ex,
                    "Failed to load aggregate for reference seeds. Map {MapId}. Skipping.",
                    host.MapId);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds CascadeCells (outer=cascade template, inner=property rows).
    /// Only templates with at least one non-empty occurrence.
    /// </summary>
    private static CascadePropertyValue[] BuildCascadeCells(
        IReadOnlyList<CascadeNodeProjection> nodes,
        IReadOnlyCollection<CascadePropertyTemplateInfo> templates)
    {
        var templateById = templates.ToDictionary(t => t.PropertyTemplateId);
        var allEntries = nodes
            .SelectMany(node => node.CascadeProperties
                .Select(p =>
                {
                    if (!templateById.TryGetValue(p.PropertyTemplateId, out var template))
                    {
                        // A property whose template is not in the list yields null, and the Where
                        // after the projection removes it.
                        return null!;
                    }

                    // Rows without a main field value, or whose string form is empty, are dropped.
                    // A property left with no rows is removed by the Where below.
                    var rows = p.CatalogRows
                        .Where(c => c.MainFieldValue?.Value is not null)
                        .Select(c => (Node: node.Node, Value: c.MainFieldValue!.Value!.ToString()!, RowId: (object)c.RowId, DataSetId: c.DataSetId))
                        .Where(c => !string.IsNullOrEmpty(c.Value))
                        .ToArray();

                    return new
                    {
                        template.PropertyTemplateId,
                        template.PropertyTemplateTitle,
                        template.PropertyTemplateGroupId,
                        CatalogEntries = rows
                    };
                }))
            .Where(x => x is not null && x.CatalogEntries.Length > 0)
            .ToList();

        var cascadePropertyValues = allEntries
            .GroupBy(x => (x.PropertyTemplateId, x.PropertyTemplateTitle, x.PropertyTemplateGroupId))
            .Select(g =>
            {
                // Cells are keyed by the display string alone. For example, two nodes whose
                // catalog rows both show "X", even from different rows or data sets, land in one
                // cell listing both nodes.
                var cascadeCells = g
                    .SelectMany(x => x.CatalogEntries)
                    .GroupBy(entry => entry.Value)
                    .Select(vg =>
                    {
                        // Null nodes and duplicates by CascadeNodeValue equality are removed, and
                        // the rest are ordered with CascadeNodeValue.Comparer. The cells are then
                        // ordered by these node sequences, so the output does not depend on input
                        // order.
                        var distinctNodes = vg
                            .Select(e => e.Node)
                            .Where(n => n is not null)
                            .Distinct()
                            .Order(CascadeNodeValue.Comparer)
                            .ToArray();

                        return new CascadeCell(
                            PropertyId: g.Key.PropertyTemplateId,
                            Value: vg.Key,
                            Nodes: distinctNodes,
                            Title: vg.Key);
                    })
                    .OrderBy(c => c.Nodes, CascadeNodeValue.SequenceComparer)
                    .ToArray();

                return new CascadePropertyValue(
                    g.Key.PropertyTemplateId,
                    g.Key.PropertyTemplateTitle,
                    g.Key.PropertyTemplateGroupId,
                    cascadeCells);
            })
            .Where(pv => pv.CascadeCells.Count > 0)
            .ToArray();

        return cascadePropertyValues;
    }

    private static CascadeNodeRelation[] BuildRelations(
        IReadOnlyList<CascadeNodeProjection> nodes,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution)
    {
        // Group by node: collect ALL map_ids where this node appears (ltree paths).
        // A node may appear in multiple maps (different map_path) — UNION all unique GUIDs.
        return nodes
            .GroupBy(n => n.Node.Id)
            .Select(g =>
            {
                // This set is mutated by the expansion below.
                var parentIds = new HashSet<Guid>();
                foreach (var node in g)
                {
                    // Every GUID in the map's ltree path becomes a parent id. A node found in
                    // several maps gets the union of all their paths.
                    foreach (var guid in node.MapPath.SplitIntoGuid())
                    {
                        parentIds.Add(guid);
                    }
                }

                // Expand: for each node with an attributed parent, also add
                // all ancestors of its host map (recursive, iterative BFS).
                if (attribution.Count > 0)
                {
                    // Without attributions nothing was reached through references, so the paths
                    // alone are complete.
                    ExpandParentIdsViaAttribution(parentIds, attribution);
                }

                return new CascadeNodeRelation(g.Key, parentIds);
            })
            .ToArray();
    }

    /// <summary>
    /// Expands parent_ids for cascade nodes whose map subtree was gathered via references.
    /// For each node, if its map is in the attribution pool (discovered via Reference),
    /// adds all ancestors of the host map (from host map's ltree path).
    /// </summary>
    private static void ExpandParentIdsViaAttribution(
        HashSet<Guid> parentIds,
        IReadOnlyDictionary<Guid, ReferenceAttribution> attribution)
    {
        // Also expand the original set: find which projection nodes belong to
        // maps in the attribution pool and add their host ancestors
        var expanded = new HashSet<Guid>();
        var queue = new Queue<Guid>(parentIds);

        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // The expanded set stops revisiting ids, so a chain of attributions that loops back
            // ends.
            if (!expanded.Add(id))
            {
                continue;
            }

            if (attribution.TryGetValue(id, out var attr))
            {
                // id is a reference-gathered map — add host ancestors
                foreach (var guid in attr.HostMapState.Path.SplitIntoGuid())
                {
                    // Only ids new to parentIds are queued. That way a chain such as A referencing
                    // B and B referencing C adds the host ancestors at every step.
                    if (parentIds.Add(guid))
                    {
                        queue.Enqueue(guid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lightweight immutable state representing an effective branch for a map.
    /// Contains map metadata + the branch ID to use for filtering projection/draft data.
    /// </summary>
    private sealed record MapEffectiveState
    {
        /// <summary>
        /// Gets the map ID.
        /// </summary>
        public Guid MapId { get; init; }

        /// <summary>
        /// Gets the ltree path.
        /// </summary>
        public LTree Path { get; init; }

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public string Identifier { get; init; }

        /// <summary>
        /// Gets the full numeric prefix (e.g., "3.2.1") computed from positions
        /// of all ancestor maps from root to this map.
        /// </summary>
        public string Number { get; init; } = string.Empty;

        /// <summary>
        /// Gets the branch to use for filtering: draft branch ID or latest published branch ID.
        /// Used for both projection and aggregate fallback lookups.
        /// Only set for analytic/operational maps (products use latest published version instead).
        /// </summary>
        public Guid? EffectiveBranchId { get; init; }

        /// <summary>
        /// Gets the latest published version number for products.
        /// Used for composite key matching of snapshot values and property template snapshots.
        /// Mutually exclusive with EffectiveBranchId: analytic uses draft/LP branch, product uses published version.
        /// </summary>
        public int? LatestPublishedVersionNumber { get; init; }

        /// <summary>
        /// Gets the branch that owns the LP version, needed to match the projection slice.
        /// </summary>
        public Guid? PublishedSourceBranchId { get; init; }

        /// <summary>
        /// Gets value indicating whether this draft branch has uncommitted events in Redis Stream (Hot Layer).
        /// If true, aggregate-based path should be used for state rendering.
        /// </summary>
        public bool HasHotLayerEvents { get; init; }

        /// <summary>
        /// Gets value indicating whether this map is in analytic mode (draft projection via projection/hot-layer path).
        /// </summary>
        public bool IsDraft => EffectiveBranchId.HasValue;

        /// <summary>
        /// Gets value indicating whether this map is a latest-published product (uses snapshot-based cascade path).
        /// </summary>
        public bool IsLatestPublished => LatestPublishedVersionNumber.HasValue;
    }

    /// <summary>
    /// There is one instance per node per map. MapPath feeds the parent ids in BuildRelations.
    /// </summary>
    private sealed record CascadeNodeProjection
    {
        public Guid MapId { get; init; }

        public LTree MapPath { get; init; }

        public List<CascadePropData> CascadeProperties { get; init; } = [];

        public CascadeNodeValue Node { get; init; } = null!;
    }

    /// <summary>
    /// CatalogRows is already narrowed to the template's data set and is non-empty.
    /// </summary>
    private sealed record CascadePropData
    {
        public int PropertyTemplateId { get; init; }

        public List<CatalogPropertyDto> CatalogRows { get; init; } = [];
    }

    /// <summary>
    /// This holds node metadata read from a projection slice, joined to value rows by NodeId.
    /// </summary>
    private sealed record ProjectionNodeInfo(Guid MapId, Guid NodeId, string Type, string Label, Guid? NestedMapId);

    /// <summary>
    /// This is the shared shape of the draft and product value query rows, one property list per
    /// element.
    /// </summary>
    private sealed record CascadeValueRow(Guid MapId, Guid ElementId, List<PropertyStateBase> Properties);

    /// <summary>
    /// A discovered reference from a host map's Reference node to another map.
    /// </summary>
    private sealed record ReferenceSeed(
        Guid HostMapId,
        Guid LinkNodeId,
        Guid ReferencedMapId);

    /// <summary>
    /// Attribution for a map discovered through a Reference node.
    /// Ties the referenced map back to its host map and node for "origin" labeling.
    /// </summary>
    private sealed record ReferenceAttribution(
        MapEffectiveState HostMapState,
        Guid LinkNodeId);

    /// <summary>
    /// Result of cascade reference resolution: reference attribution + any newly discovered subtree states.
    /// </summary>
    private sealed record ReferenceResolution(
        IReadOnlyDictionary<Guid, ReferenceAttribution> AttributionByRefMapId,
        IReadOnlyList<MapEffectiveState> AdditionalStates);

    /// <summary>
    /// Request-scoped lightweight cache for MapAggregate state.
    /// Prevents repeated loads of the same (mapId, branchId) during cascade resolution (including reference BFS iterations).
    /// Not persistent across requests and not used in apply path.
    /// </summary>
    private sealed class AggregateCache
    {
        private readonly IAggregateRepository<MapAggregate> _repository;
        /// <summary>
        /// This is a plain dictionary. Every caller awaits one load at a time, so it is never
        /// accessed concurrently.
        /// </summary>
        private readonly Dictionary<(Guid MapId, Guid BranchId), MapAggregate?> _cache;

        public AggregateCache(IAggregateRepository<MapAggregate> repository)
        {
            _repository = repository;
            _cache = new();
        }

        public async Task<MapAggregate?> GetOrLoadAsync(Guid mapId, Guid branchId, CancellationToken ct)
        {
            var key = (mapId, branchId);
            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // The state is loaded for the exact map and branch pair that forms the cache key.
            var agg = await _repository.LoadAsync(mapId, branchId, long.MaxValue, ct).ConfigureAwait(false);
            // Null results are cached too, so a missing aggregate is not loaded again within the
            // same resolution. An exception thrown by LoadAsync skips this line, so nothing is
            // cached and the callers catch it.
            _cache[key] = agg;
            return agg;
        }
    }
}
