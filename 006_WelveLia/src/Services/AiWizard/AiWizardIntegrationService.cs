/*
 * Turns process map data from the AI wizard into stored maps. IntegrateProcessMapsAsync creates
 * one map per request item, adds the item's nodes and connectors to the newly loaded aggregate,
 * and saves the resulting events in one transaction. It can then link the new map to a node of a
 * parent map. CreateSpaceFromClusteringAsync reads a cached clustering tree and preloads the
 * cached process maps it references. It then creates one map per cluster node, depth first, with
 * the node's depth as the map level, and fills each map from its process maps. Every map is first
 * created through the map service and then loaded back from the repository, so edits are applied
 * to the stored map and branch.
 */
using WelveLia.Application.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.AiWizard;

public class AiWizardIntegrationService : IAiWizardIntegrationService
{
    private readonly IMapApplicationService mapService;
    private readonly IMapMetadataService mapMetadataService;
    private readonly IAggregateRepository<MapAggregate> mapRepository;
    private readonly IBranchMetadataStore branchMetadataStore;
    /// <summary>
    /// Used both for the parent-level lookup and as the transaction scope around every save.
    /// </summary>
    private readonly PSDatabaseContext dbContext;
    private readonly IUnitOfWork unitOfWork;
    private readonly ICacheService cacheService;
    private readonly ILogger<AiWizardIntegrationService> logger;

    public AiWizardIntegrationService(
        IMapApplicationService mapService,
        IMapMetadataService mapMetadataService,
        IAggregateRepository<MapAggregate> mapRepository,
        IBranchMetadataStore branchMetadataStore,
        PSDatabaseContext dbContext,
        IUnitOfWork unitOfWork,
        ICacheService cacheService,
        SignalRService signalRService,
        ISettingsService settingsService,
        ILogger<AiWizardIntegrationService> logger)
    {
        this.mapService = mapService;
        this.mapMetadataService = mapMetadataService;
        this.mapRepository = mapRepository;
        this.branchMetadataStore = branchMetadataStore;
        this.dbContext = dbContext;
        this.unitOfWork = unitOfWork;
        this.cacheService = cacheService;
        this.logger = logger;
    }

    /// <summary>
    /// Items run one after another, each in its own transactions. A failing item is logged and
    /// turned into a failed result carrying the exception message, so later items still run and
    /// maps committed earlier stay saved. Success is true only when every item succeeded. An empty
    /// item list gives Success true and a "0 of 0" message.
    /// </summary>
    public async Task<IntegrateProcessMapsResponseDto> IntegrateProcessMapsAsync(
        IntegrateProcessMapsRequestDto request,
        Guid userId,
        CancellationToken ct = default)
    {
        var results = new List<MapIntegrationResultDto>();

        this.logger.LogInformation("Starting AI Wizard integration for {Count} maps, UserId: {UserId}",
            request.IntegrationItems.Count, userId);

        foreach (var item in request.IntegrationItems)
        {
            try
            {
                var result = await IntegrateSingleMapAsync(item, userId, ct);
                results.Add(result);
                this.logger.LogInformation("AI Map integrated: MapId={MapId}, BranchId={BranchId}, Nodes={Nodes}, Connectors={Connectors}",
                    result.MapId, result.BranchId, result.NodesCreated, result.ConnectorsCreated);
            }
            catch (Exception ex)
            {
                // Uses the item's own title, because a failed item has no map id to report.
                this.logger.LogError(ex, "Failed to integrate map: {Title}", item.MapData.Title);
                results.Add(new MapIntegrationResultDto
                {
                    Title = item.MapData.Title,
                    Success = false,
                    ErrorMessage = ex.Message
                });
            }
        }

        var successCount = results.Count(r => r.Success);
        return new IntegrateProcessMapsResponseDto
        {
            Success = results.All(r => r.Success),
            Message = $"Интегрировано {successCount} из {results.Count} карт",
            IntegratedMapsCount = successCount,
            Results = results
        };
    }

    /// <summary>
    /// Creates nothing and returns a failed response when the clustering result is absent from the
    /// cache. Otherwise it creates the whole tree of maps and reports each created map.
    /// </summary>
    public async Task<CreateSpaceFromClusteringResponseDto> CreateSpaceFromClusteringAsync(
        CreateSpaceFromClusteringRequestDto request,
        Guid userId,
        CancellationToken ct = default)
    {
        this.logger.LogInformation("Creating space from clustering job {JobId}, UserId: {UserId}",
            request.ClusteringJobId, userId);

        // This key and the process map keys in LoadProcessMapsFromCacheAsync share the same
        // prefix. Both must match the keys under which the data was cached.
        var cacheKey = $"ai_wizard:clustering_result:{request.ClusteringJobId}";
        var clusteringResult = await this.cacheService.GetAsync<ClusteringResultDto>(cacheKey, ct);

        if (clusteringResult == null)
        {
            this.logger.LogWarning("Clustering result not found for job {JobId}", request.ClusteringJobId);
            return new CreateSpaceFromClusteringResponseDto
            {
                Success = false,
                Message = "Результаты кластеризации не найдены"
            };
        }

        var createdMaps = new List<CreatedMapInfoDto>();
        // Process maps referenced anywhere in the tree are loaded up front, so the recursion only
        // does dictionary lookups. Ids not found in the cache are left out, and their clusters get
        // no content from them.
        var processMaps = await this.LoadProcessMapsFromCacheAsync(clusteringResult.RootNode, ct);
        this.logger.LogInformation("Found {MapCount} process maps for clustering", processMaps.Count);

        // The root starts at depth 0, so the root map gets level 0, its children level 1, its
        // grandchildren level 2, and so on.
        await this.CreateMapsFromClusterAsync(
            clusteringResult.RootNode,
            parentMapId: null,
            parentBranchId: null,
            depth: 0,
            notation: request.DefaultNotation,
            processMaps,
            userId,
            createdMaps,
            ct);

        // Only the top call uses depth 0, so this finds the root cluster's map. The map is renamed
        // only when a space name is given; otherwise it keeps the cluster name. The rename runs
        // after every map has been saved.
        var rootMap = createdMaps.FirstOrDefault(m => m.Level == 0);
        if (rootMap != null && !string.IsNullOrEmpty(request.SpaceName))
        {
            await this.UpdateMapTitleAsync(rootMap.MapId, request.SpaceName, userId, ct);
        }

        this.logger.LogInformation("Created {Count} maps from clustering job {JobId}",
            createdMaps.Count, request.ClusteringJobId);

        // Reports success even when no process maps were found, so created maps may have zero
        // nodes.
        return new CreateSpaceFromClusteringResponseDto
        {
            Success = true,
            Message = $"Создано {createdMaps.Count} карт из кластеризации",
            RootMapId = rootMap?.MapId,
            RootBranchId = rootMap?.BranchId,
            CreatedMapsCount = createdMaps.Count,
            CreatedMaps = createdMaps
        };
    }

    /// <summary>
    /// An explicit MapData.Level wins. Otherwise a parent map gives the parent's level plus one
    /// (parent level 2 gives 3), and with no parent the level is 1.
    /// </summary>
    private async Task<MapIntegrationResultDto> IntegrateSingleMapAsync(
        ProcessMapIntegrationItemDto item,
        Guid userId,
        CancellationToken ct)
    {
        var level = item.MapData.Level ?? (item.ParentMapId.HasValue
            ? await this.DetermineLevelAsync(item.ParentMapId.Value, ct)
            : (byte)1);

        var (mapId, branchId) = await this.mapService.CreateNewMapAsync(
            title: item.MapData.Title,
            notation: item.MapData.Notation,
            level: level,
            userId: userId,
            user: new ShortUserDto { Id = userId.ToString() },
            ct: ct);

        // A maxVersion of long.MaxValue loads the map up to its latest version. A null result
        // means the map just created cannot be read back, which fails the item.
        var mapAggregate = await this.mapRepository.LoadAsync(mapId, branchId, maxVersion: long.MaxValue, ct)
            ?? throw new InvalidOperationException($"Failed to load map {mapId}");

        // Set before any change, so all the following edits are made under this user.
        mapAggregate.SetActingUser(userId);

        // Nodes is enumerated without a null check, so a null node list fails the item. Markers
        // are always passed as null, so no node markers are copied.
        foreach (var node in item.MapData.Nodes)
        {
            mapAggregate.AddNode(
                nodeId: node.NodeId,
                x: node.X,
                y: node.Y,
                width: node.Width,
                height: node.Height,
                type: node.Type,
                groupId: node.GroupId,
                label: node.Label,
                textColor: node.TextColor,
                fillColor: node.FillColor,
                borderDashed: node.BorderDashed,
                borderColor: node.BorderColor,
                fontSize: node.FontSize,
                fontBold: node.FontBold,
                fontItalic: node.FontItalic,
                fontUnderline: node.FontUnderline,
                fontStrikethrough: node.FontStrikethrough,
                markers: null,
                labelPlacement: node.LabelPlacement);
        }

        var connectorsCount = 0;
        // Connectors may be null, and then only nodes are created. The count covers only
        // connectors actually added.
        if (item.MapData.Connectors != null)
        {
            foreach (var connector in item.MapData.Connectors)
            {
                var connectionType = connector.Type;
                // Waypoints keep their given order index, narrowed to byte, and a null waypoint
                // list stays null.
                var waypoints = connector.Waypoints?.Select(w =>
                    new ConnectorWaypoint(w.X, w.Y, (byte)w.Index)).ToList();

                // When an explicit anchor is missing, it is derived from the legacy handle value.
                // Connector markers and label position are always left unset.
                mapAggregate.AddConnector(
                    connectorId: connector.ConnectorId,
                    fromNodeId: connector.FromNodeId,
                    toNodeId: connector.ToNodeId,
                    type: connectionType,
                    sourceAnchor: connector.SourceAnchor ?? ConnectorAnchors.FromLegacyHandle(connector.SourceHandle),
                    targetAnchor: connector.TargetAnchor ?? ConnectorAnchors.FromLegacyHandle(connector.TargetHandle),
                    label: connector.Label,
                    waypoints: waypoints,
                    markers: null,
                    color: connector.Color,
                    fontSize: connector.FontSize,
                    fontBold: connector.FontBold,
                    fontItalic: connector.FontItalic,
                    fontUnderline: connector.FontUnderline,
                    fontStrikethrough: connector.FontStrikethrough,
                    labelPosition: null,
                    edgeType: connector.EdgeType,
                    labelBackgroundColor: connector.LabelBackgroundColor,
                    labelBorderColor: connector.LabelBorderColor,
                    labelBorderVisible: connector.LabelBorderVisible,
                    lineColor: connector.LineColor);
                connectorsCount++;
            }
        }

        // The pending events are taken before saving, and this same list is handed to the
        // projection message.
        var uncommittedEvents = mapAggregate.GetUncommittedEvents();

        // The projection message, the aggregate save and the commit run in one transaction, so
        // they are stored together or not at all.
        await this.dbContext.ExecuteTransactionAsync(async (_, token) =>
        {
            await this.unitOfWork.AddProjectionMessage(mapId, branchId, uncommittedEvents, token);
            await this.mapRepository.SaveAsync(mapAggregate, Guid.NewGuid(), token);
            await this.unitOfWork.CommitAsync(token);
        }, null, ct);

        // Linking needs both a target node and a parent map. It runs after the new map is
        // committed and in its own transaction, so if linking fails the new map stays saved while
        // the item is reported as failed.
        if (item.AttachToNodeId.HasValue && item.ParentMapId.HasValue)
        {
            await this.LinkNestedMapAsync(
                item.ParentMapId.Value,
                item.ParentBranchId,
                item.AttachToNodeId.Value,
                mapId,
                userId,
                ct);
        }

        // NodesCreated is the number of input nodes, since every node was passed to AddNode.
        return new MapIntegrationResultDto
        {
            MapId = mapId,
            BranchId = branchId,
            Title = item.MapData.Title,
            Success = true,
            NodesCreated = item.MapData.Nodes.Count,
            ConnectorsCreated = connectorsCount,
            LinkedToNodeId = item.AttachToNodeId
        };
    }

    /// <summary>
    /// Creates and commits this cluster's map before recursing into its children. As a result,
    /// createdMaps lists every parent before its descendants, in depth-first order.
    /// </summary>
    private async Task CreateMapsFromClusterAsync(
        ClusterNodeDto cluster,
        Guid? parentMapId,
        Guid? parentBranchId,
        int depth,
        string notation,
        Dictionary<string, ProcessMapDto> processMaps,
        Guid userId,
        List<CreatedMapInfoDto> createdMaps,
        CancellationToken ct)
    {
        // The depth becomes the map level directly.
        var level = (byte)depth;
        var (mapId, branchId) = await this.mapService.CreateNewMapAsync(
            title: cluster.Name,
            notation: notation,
            level: level,
            userId: userId,
            user: new ShortUserDto { Id = userId.ToString() },
            ct: ct);
        var mapAggregate = await this.mapRepository.LoadAsync(mapId, branchId, maxVersion: long.MaxValue, ct)
            ?? throw new InvalidOperationException($"Failed to load map {mapId}");
        mapAggregate.SetActingUser(userId);
        var nodesCount = 0;
        var connectorsCount = 0;

        if (cluster.ProcessMapIds != null)
        {
            foreach (var psMapId in cluster.ProcessMapIds)
            {
                // Ids with no cached process map, or whose process map has no ImplementationMap,
                // are skipped silently. The node and connector counts from each append are added
                // up across the cluster's process maps.
                if (processMaps.TryGetValue(psMapId, out var psMap) &&
                    psMap.ImplementationMap != null)
                {
                    var (nCount, cCount) = AiWizardMapContentAppender.Append(
                        mapAggregate, psMap, this.logger);
                    nodesCount += nCount;
                    connectorsCount += cCount;
                }
            }
        }

        // Same save pattern as in IntegrateSingleMapAsync: the events go into the projection
        // message and the store in one transaction.
        var clusterUncommittedEvents = mapAggregate.GetUncommittedEvents();
        await this.dbContext.ExecuteTransactionAsync(async (_, token) =>
        {
            await this.unitOfWork.AddProjectionMessage(mapId, branchId, clusterUncommittedEvents, token);
            await this.mapRepository.SaveAsync(mapAggregate, Guid.NewGuid(), token);
            await this.unitOfWork.CommitAsync(token);
        }, null, ct);

        createdMaps.Add(new CreatedMapInfoDto
        {
            MapId = mapId,
            BranchId = branchId,
            Title = cluster.Name,
            Level = level,
            ParentMapId = parentMapId,
            NodesCount = nodesCount,
            ConnectorsCount = connectorsCount
        });

        if (cluster.Children != null)
        {
            foreach (var child in cluster.Children)
            {
                await this.CreateMapsFromClusterAsync(
                    child,
                    parentMapId: mapId,
                    parentBranchId: branchId,
                    depth: depth + 1,
                    notation: notation,
                    processMaps,
                    userId,
                    createdMaps,
                    ct);
            }
        }
    }

    /// <summary>
    /// Reads the parent map without change tracking. A missing parent gives level 1 and a warning
    /// instead of an error.
    /// </summary>
    private async Task<byte> DetermineLevelAsync(Guid parentMapId, CancellationToken ct)
    {
        var parentMap = await this.dbContext.Maps
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == parentMapId, ct);

        if (parentMap == null)
        {
            this.logger.LogWarning("Parent map {ParentMapId} not found, using level 1", parentMapId);
            return 1;
        }

        return (byte)(parentMap.Level + 1);
    }

    /// <summary>
    /// Uses the given parent branch, else the parent map's latest draft branch, and throws if
    /// neither exists. It then loads that branch, points the node at the nested map, and saves the
    /// link events in one transaction.
    /// </summary>
    private async Task LinkNestedMapAsync(
        Guid parentMapId,
        Guid? parentBranchId,
        Guid nodeId,
        Guid nestedMapId,
        Guid userId,
        CancellationToken ct)
    {
        var branchId = parentBranchId ?? await this.branchMetadataStore.GetLatestDraftBranchIdAsync(parentMapId, ct)
            ?? throw new InvalidOperationException($"No draft branch found for map {parentMapId}");

        var parentMap = await this.mapRepository.LoadAsync(parentMapId, branchId, maxVersion: long.MaxValue, ct)
            ?? throw new InvalidOperationException($"Map {parentMapId} not found");

        parentMap.SetActingUser(userId);

        parentMap.LinkNodeToNestedMap(nodeId, nestedMapId);

        var linkEvents = parentMap.GetUncommittedEvents();
        await this.dbContext.ExecuteTransactionAsync(async (_, token) =>
        {
            await this.unitOfWork.AddProjectionMessage(parentMapId, branchId, linkEvents, token);
            await this.mapRepository.SaveAsync(parentMap, Guid.NewGuid(), token);
            await this.unitOfWork.CommitAsync(token);
        }, null, ct);

        this.logger.LogInformation("Linked nested map {NestedMapId} to node {NodeId} on map {ParentMapId}",
            nestedMapId, nodeId, parentMapId);
    }

    private async Task UpdateMapTitleAsync(Guid mapId, string newTitle, Guid userId, CancellationToken ct)
    {
        await this.mapMetadataService.UpdateMapTitleAsync(mapId, newTitle, userId, ct);
    }

    /// <summary>
    /// Each id is fetched from the cache on its own. An id listed under several clusters is fetched
    /// again and overwrites the same entry. Ids missing from the cache are left out of the result.
    /// </summary>
    private async Task<Dictionary<string, ProcessMapDto>> LoadProcessMapsFromCacheAsync(
        ClusterNodeDto rootNode,
        CancellationToken ct)
    {
        var result = new Dictionary<string, ProcessMapDto>();
        var mapIds = GetAllProcessMapIds(rootNode);

        foreach (var mapId in mapIds)
        {
            var cacheKey = $"ai_wizard:process_map:{mapId}";
            var processMap = await this.cacheService.GetAsync<ProcessMapDto>(cacheKey, ct);
            if (processMap != null)
            {
                result[mapId] = processMap;
            }
        }

        return result;
    }

    /// <summary>
    /// Collects ids from this node first, then from each child subtree in order. Duplicates are
    /// kept, and null id or child lists are treated as empty.
    /// </summary>
    private static List<string> GetAllProcessMapIds(ClusterNodeDto node)
    {
        var result = new List<string>();

        if (node.ProcessMapIds != null)
        {
            result.AddRange(node.ProcessMapIds);
        }

        if (node.Children != null)
        {
            foreach (var child in node.Children)
            {
                result.AddRange(GetAllProcessMapIds(child));
            }
        }

        return result;
    }
}
