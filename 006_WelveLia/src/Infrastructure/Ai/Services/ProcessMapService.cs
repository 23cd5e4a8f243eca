/*
 * Reads process maps from the database in two ways: flat element and connector lists taken from a
 * map's newest stored projection, and a point-in-time hierarchy rebuilt by replaying each map's
 * aggregate from its event stream. GetMapDataAsync serves single reads, and GetMapsDataAsync calls
 * it one map at a time for up to 50 ids. GetSubtreeMapsAsync lists a map's descendants by
 * hierarchy path. ResolveHierarchyAsOfAsync walks nested subprocess maps level by level, batching
 * the lookups for each level and replaying maps in parallel through ResolveSingleMapAsync, each in
 * its own DI scope. Failed reads are mostly logged and turned into null, empty lists or a
 * truncated flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Services;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services;

public class ProcessMapService : IProcessMapService
{
    /// <summary>
    /// Upper bound on the total number of maps one ResolveHierarchyAsOfAsync call will resolve;
    /// hitting it sets the result's truncated flag.
    /// </summary>
    private const int MaxHierarchyMaps = 2000;
    /// <summary>
    /// Maximum number of map replays running at the same time within one hierarchy level.
    /// </summary>
    private const int ReplayConcurrency = 12;

    /// <summary>
    /// Used only for the direct queries, which run one after another; the parallel replay tasks
    /// never touch it and get their own contexts from scopes.
    /// </summary>
    private readonly PSDatabaseContext _context;
    /// <summary>
    /// Creates a separate scope, and so a separate repository and connection, for every map
    /// replayed in ResolveHierarchyAsOfAsync.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ProcessMapService> _logger;

    public ProcessMapService(
        PSDatabaseContext context,
        IServiceScopeFactory scopeFactory,
        ILogger<ProcessMapService> logger)
    {
        _context = context;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted map and an empty map carrying the title when no
    /// live projection exists; otherwise it flattens the projection's nodes and connectors.
    /// </summary>
    public async Task<ProcessMapData?> GetMapDataAsync(Guid mapId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Fetching map data for MapId: {MapId}", mapId);

            // Проверяем, существует ли карта
            var map = await _context.Maps
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.Id == mapId && m.DeletedOn == null, cancellationToken);

            if (map == null)
            {
                _logger.LogWarning("Map not found. MapId: {MapId}", mapId);
                return null;
            }

            // Получаем проекцию карты (эффективный запрос)
            var projection = await _context.MapProjections
                .AsNoTracking()
                .Where(p => p.MapId == mapId && !p.IsDeleted)
                .OrderByDescending(p => p.LastUpdatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // A map that exists but has never been projected is not an error for callers: it
            // yields zero elements and zero connectors.
            if (projection == null)
            {
                _logger.LogWarning("Map projection not found. MapId: {MapId}", mapId);
                
                // Возвращаем пустую карту, если проекция не найдена
                return new ProcessMapData
                {
                    MapId = mapId,
                    MapName = map.Title ?? "Unnamed Map",
                    Elements = new List<MapElementData>(),
                    Connectors = new List<MapConnectorData>()
                };
            }

            // Извлекаем элементы из проекции
            var elements = (projection.Nodes ?? new List<Application.DTOs.ProcessModeling.Map.MapNodeDto>())
                .Select(node => new MapElementData
                {
                    Id = node.Id.ToString(),
                    Name = node.Data?.Label ?? string.Empty,
                    Type = node.Type ?? string.Empty,
                    NotationElementName = node.Type ?? "Unknown"
                })
                .ToList();

            // Извлекаем связки из проекции
            var connectors = (projection.Connectors ?? new List<Application.DTOs.ProcessModeling.Map.MapConnectorDto>())
                .Select(connector => new MapConnectorData
                {
                    Id = connector.Id.ToString(),
                    SourceElementId = connector.Source.ToString(),
                    TargetElementId = connector.Target.ToString(),
                    Label = connector.Label,
                    Type = connector.Type ?? string.Empty
                })
                .ToList();

            _logger.LogInformation(
                "Successfully fetched map data. MapId: {MapId}, Elements: {ElementCount}, Connectors: {ConnectorCount}",
                mapId, elements.Count, connectors.Count);

            return new ProcessMapData
            {
                MapId = mapId,
                MapName = map.Title ?? "Unnamed Map",
                Elements = elements,
                Connectors = connectors
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, ends here as null, so callers cannot tell a
            // failed read from a missing map.
            _logger.LogError(ex, "Error fetching map data. MapId: {MapId}", mapId);
            return null;
        }
    }

    public async Task<IReadOnlyList<SubtreeMapInfo>> GetSubtreeMapsAsync(Guid rootMapId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The root is looked up by map id; without a hierarchy row for it, the whole subtree
            // comes back empty.
            var root = await _context.AnalyticHierarchies
                .AsNoTracking()
                .FirstOrDefaultAsync(h => h.MapId == rootMapId, cancellationToken);

            if (root == null)
            {
                _logger.LogWarning("Subtree root not found. MapId: {MapId}", rootMapId);
                return Array.Empty<SubtreeMapInfo>();
            }

            // Depth is made relative to the root: for example, a root path of 2 labels and a
            // descendant path of 4 labels gives Depth 2.
            var rootDepth = root.Path.NLevel;

            var subtree = await _context.AnalyticHierarchies
                .AsNoTracking()
                .Where(h => h.Path.IsDescendantOf(root.Path))
                .OrderBy(h => h.Path)
                .Select(h => new SubtreeMapInfo
                {
                    MapId = h.MapId,
                    Title = h.Title,
                    Notation = h.Notation,
                    Level = h.Level,
                    Depth = h.Path.NLevel - rootDepth
                })
                .ToListAsync(cancellationToken);

            _logger.LogDebug(
                "Subtree loaded. RootMapId: {RootMapId}, Count: {Count}",
                rootMapId, subtree.Count);

            return subtree;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching subtree. RootMapId: {RootMapId}", rootMapId);
            return Array.Empty<SubtreeMapInfo>();
        }
    }

    /// <summary>
    /// Serial wrapper over GetMapDataAsync; maps that are missing or fail are left out, so the
    /// result can be shorter than the input and positions need not match it.
    /// </summary>
    public async Task<IReadOnlyList<ProcessMapData>> GetMapsDataAsync(
        IReadOnlyList<Guid> mapIds,
        CancellationToken cancellationToken = default)
    {
        if (mapIds.Count == 0)
            return Array.Empty<ProcessMapData>();

        // Only the first 50 ids are read; for example, 70 requested ids log this warning and the
        // last 20 are dropped.
        if (mapIds.Count > 50)
        {
            _logger.LogWarning("Large batch of {Count} maps requested, capping to {Max}",
                mapIds.Count, 50);
        }

        var batch = mapIds.Take(50).ToList();
        var results = new List<ProcessMapData>();

        // Reads run one after another because they all share the same context.
        foreach (var mapId in batch)
        {
            var data = await GetMapDataAsync(mapId, cancellationToken);
            if (data != null)
                results.Add(data);
        }

        return results;
    }

    /// <summary>
    /// Резолвит иерархию (корень + вложенные карты из узлов BpmnNodeKind.Subprocess) на дату,
    /// воспроизводя состояние каждой карты из event store.
    ///
    /// Стратегия: для каждой карты выбирается последняя опубликованная версия <= asOf.
    /// Если такой нет — берётся последняя проекция карты. Состояние загружается из репозитория
    /// агрегатов; дальнейший BFS по NestedMapId порождает следующий уровень.
    /// </summary>
    public async Task<ResolvedMapHierarchy> ResolveHierarchyAsOfAsync(
        Guid rootMapId,
        DateTimeOffset? asOf,
        CancellationToken cancellationToken = default)
    {
        // Holds every resolved map and doubles as the visited set, so a nested map reached twice,
        // or through a cycle, is replayed only once.
        var mapsById = new Dictionary<Guid, ResolvedMap>();
        var queue = new List<Guid> { rootMapId };
        var truncated = false;

        while (queue.Count > 0)
        {
            // Duplicates queued by several parents and maps already resolved are removed before
            // each level is queried.
            var levelIds = queue
                .Where(id => !mapsById.ContainsKey(id))
                .Distinct()
                .ToList();

            if (levelIds.Count == 0) break;

            // Example: with 1990 maps resolved and 30 new ids, only 10 are kept and the result is
            // marked truncated.
            if (mapsById.Count + levelIds.Count > MaxHierarchyMaps)
            {
                truncated = true;
                levelIds = levelIds.Take(Math.Max(0, MaxHierarchyMaps - mapsById.Count)).ToList();
                _logger.LogWarning(
                    "ResolveHierarchyAsOf: достигнут лимит {Limit} карт для корня {RootMapId}",
                    MaxHierarchyMaps, rootMapId);
            }

            // Once the limit is already reached, Take(0) leaves nothing and the walk stops.
            if (levelIds.Count == 0) break;

            // Missing or soft-deleted maps get no entry here and later resolve to null;
            // TaskRecorderProjects must be included because ResolveSingleMapAsync reads its count.
            var mapEntities = await _context.Maps
                .AsNoTracking()
                .Include(entity => entity.TaskRecorderProjects)
                .Where(entity => levelIds.Contains(entity.Id) && entity.DeletedOn == null)
                .ToListAsync(cancellationToken);

            var mapById = mapEntities.ToDictionary(entity => entity.Id);

            // Последняя version <= asOf по каждой запрошенной карте.
            var publishedVersions = await _context.PublishedVersions
                .AsNoTracking()
                .Where(version => levelIds.Contains(version.MapId)
                              && version.PublishedAt != null
                              && (asOf == null || version.PublishedAt <= asOf))
                .ToListAsync(cancellationToken);

            // Picks the newest published version per map; with asOf null this is simply the latest
            // publication.
            var publishedByMap = publishedVersions
                .GroupBy(version => version.MapId)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(version => version.PublishedAt).First());

            var projections = await _context.MapProjections
                .AsNoTracking()
                .Where(projection => levelIds.Contains(projection.MapId) && !projection.IsDeleted)
                .ToListAsync(cancellationToken);

            // The newest live projection per map is only used for its branch, as a fallback for
            // maps with no qualifying publication.
            var projectionByMap = projections
                .GroupBy(projection => projection.MapId)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(projection => projection.LastUpdatedAt).First());

            // Параллельный replay: у eventstore-контекста Npgsql single-threaded, поэтому
            // каждому потоку свой DI-scope (свой контекст и соединение).
            var semaphore = new SemaphoreSlim(ReplayConcurrency);
            // Increased with Interlocked because the replay tasks run concurrently.
            int resolveFailures = 0;

            try
            {
                // The lambdas start when Task.WhenAll enumerates them; the semaphore lets at most
                // ReplayConcurrency run past WaitAsync at once.
                var tasks = levelIds.Select(async mapId =>
                {
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        // A map missing from the batch is skipped quietly and does not count as a
                        // failure.
                        if (!mapById.TryGetValue(mapId, out var map))
                            return (mapId, (ResolvedMap?)null);

                        publishedByMap.TryGetValue(mapId, out var published);
                        projectionByMap.TryGetValue(mapId, out var projection);

                        // The scope, and with it the repository's context, is disposed when this
                        // lambda returns.
                        using var scope = _scopeFactory.CreateScope();
                        var repository = scope.ServiceProvider.GetRequiredService<IAggregateRepository<MapAggregate>>();

                        var resolved = await ResolveSingleMapAsync(repository, map, published, projection, cancellationToken);
                        return (mapId, resolved);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is excluded from this handler, so it propagates out of
                        // Task.WhenAll instead of being counted as a skipped map.
                        Interlocked.Increment(ref resolveFailures);
                        _logger.LogWarning(ex, "ResolveHierarchyAsOf: ошибка резолва карты {MapId} — карта пропущена", mapId);
                        return (mapId, (ResolvedMap?)null);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });

                var results = await Task.WhenAll(tasks);

                // A single failed replay marks the whole hierarchy as truncated, even when the map
                // limit was never reached.
                if (resolveFailures > 0) truncated = true;

                var nextLevel = new List<Guid>();
                foreach (var (mapId, resolved) in results)
                {
                    if (resolved == null) continue;
                    mapsById[mapId] = resolved;

                    foreach (var node in resolved.Nodes)
                    {
                        if (node == null) continue;
                        // Only subprocess nodes that point to a nested map feed the next level;
                        // repeats among them are removed at the top of the loop.
                        if (node.Kind == BpmnNodeKind.Subprocess && node.NestedMapId is { } nestedId
                            && !mapsById.ContainsKey(nestedId))
                        {
                            nextLevel.Add(nestedId);
                        }
                    }
                }

                queue = nextLevel;
            }
            finally
            {
                // Each level creates its own semaphore, which is disposed here only after all of
                // that level's tasks have finished.
                semaphore.Dispose();
            }
        }

        return new ResolvedMapHierarchy(rootMapId, asOf, mapsById, truncated);
    }

    /// <summary>
    /// Chooses the event stream position to replay and turns the aggregate into a ResolvedMap, or
    /// returns null when there is nothing to load.
    /// </summary>
    private async Task<ResolvedMap?> ResolveSingleMapAsync(
        IAggregateRepository<MapAggregate> repository,
        Domain.ProcessModeling.Entities.Map.Map map,
        PublishedVersionEntity? published,
        MapProjection? projection,
        CancellationToken cancellationToken)
    {
        MapAggregate? aggregate;
        long versionNumber;
        DateTimeOffset? publishedAt = null;

        if (published != null)
        {
            // A stored stream version of zero or less means replaying the source branch up to its
            // latest event.
            var streamVersion = published.MainStreamVersion > 0
                ? published.MainStreamVersion
                : long.MaxValue;

            aggregate = await repository.LoadAsync(map.Id, published.SourceBranchId, streamVersion, cancellationToken);
            // The stored stream version is reported when it is positive; otherwise the version the
            // aggregate reached is used, or 0 when nothing loaded.
            versionNumber = published.MainStreamVersion > 0 ? published.MainStreamVersion : aggregate?.Version ?? 0;
            publishedAt = published.PublishedAt;
        }
        else if (projection != null)
        {
            // Without a publication, the projection's branch is replayed to its latest state
            // regardless of asOf, and publishedAt stays null.
            aggregate = await repository.LoadAsync(map.Id, projection.BranchId, long.MaxValue, cancellationToken);
            versionNumber = aggregate?.Version ?? 0;
        }
        else
        {
            // A map with neither a publication nor a projection is dropped from the hierarchy.
            return null;
        }

        if (aggregate == null) return null;

        // Node types are mapped to BPMN kinds and labels are trimmed, with a null label becoming
        // an empty string.
        var nodes = aggregate.Nodes
            .Select(node => new ResolvedMapNode(
                node.NodeId,
                BpmnNodeKindClassifier.Classify(node.Type),
                (node.Label ?? string.Empty).Trim(),
                node.NestedMapId))
            .ToList();

        // Only connectors that pass IsSequenceFlow reach the resolved map.
        var connectors = aggregate.Connectors
            .Where(connector => IsSequenceFlow(connector.Type))
            .Select(connector => new ResolvedMapConnector(connector.FromNodeId, connector.ToNodeId))
            .ToList();

        return new ResolvedMap(
            map.Id,
            map.Title ?? string.Empty,
            versionNumber,
            publishedAt,
            map.TaskRecorderProjects.Count > 0,
            nodes,
            connectors);
    }

    /// <summary>
    /// The plain (Default) and both size-directed connection types count as sequence flow; connectors of
    /// any other type are dropped from the resolved map.
    /// </summary>
    private static bool IsSequenceFlow(ConnectionType type) =>
        type is ConnectionType.Default or ConnectionType.FromBiggerToSmaller or ConnectionType.FromSmallerToBigger;
}
