using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;


namespace WelveLia.Services.ProcessModeling.Map;

public partial class TreeMaterializerService : ITreeMaterializerService
{
    /// <summary>
    /// Отсоединяет поддеревья дочерних карт.
    /// Для каждой дочерней карты из путей её поддерева отсекается префикс,
    /// ведущий к ней от родителей, так что дочерняя карта становится корнем.
    /// Такой подход называется Path Pruning (отсечение префикса).
    /// </summary>
    private async Task DetachSubtreeAsync<TPath>(
        Guid[] childMapIds,
        CancellationToken ct) where TPath : BaseHierarchy, new()
    {
        // Пустой массив — ничего не делаем.
        if (childMapIds.Length == 0)
        {
            return;
        }

        // Атомарный SQL: CTE собирает детей, блокирует их `FOR UPDATE`,
        // затем переписывает только пути, идущие ТОЛЬКО от детей.
        // strip = длина под-пути ребенка = nlevel(Path) - 1.
        // subpath(t.Path, strip) отсекает первые strip уровней, возвращая путь от самого ребенка.
        var (schema, tableName) = GetTableName<TPath>();

        // ltree's <@ matches the child row itself and every descendant, so each path is cut to
        // start at the child. Example: child path a.b.c gives strip 2, and descendant a.b.c.d
        // becomes c.d. FOR UPDATE locks the child rows before they are rewritten.
        var sql = $$"""

                    WITH children AS (
                      SELECT "MapId", "Path" AS p, nlevel("Path") - 1 AS strip
                      FROM "{{schema}}"."{{tableName}}"
                      WHERE "MapId" = ANY(@childIds)
                      FOR UPDATE
                    )
                    UPDATE "{{schema}}"."{{tableName}}" t
                    SET "Path" = subpath(t."Path", ch.strip)
                    FROM children ch
                    WHERE t."Path" <@ ch.p;
                    """;

        // The Guid array is bound as the @childIds parameter used by ANY.
        await _db.Database.ExecuteSqlRawAsync(sql,
        [
            new Npgsql.NpgsqlParameter("childIds", childMapIds)
        ], ct);
    }

    /// <summary>
    /// Выполняет действие внутри транзакции дерева под блокировкой дерева.
    /// Если внешней транзакции нет, создает новую и коммитит по завершении.
    /// При ошибке выполняет откат.
    /// </summary>
    private async Task ExecuteInTreeTransactionAsync<TPath>(
        Func<Task> action,
        CancellationToken ct)
        where TPath : BaseHierarchy
    {
        var existingTx = _db.Database.CurrentTransaction;
        var tx = existingTx
                 ?? await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The lock is taken inside the transaction and before the action, so the whole action
            // runs under it.
            await AcquireTreeLockAsync<TPath>(ct);

            await action();

            // Коммитим только если транзакция создана внутри сервиса.
            // Если транзакция была создана извне (контроллер/обработчик), коммит оставляем вызывающему.
            if (existingTx == null)
            {
                await tx.CommitAsync(ct);
            }
        }
        catch
        {
            // Откатываем только если мы владеем транзакцией.
            if (existingTx == null)
            {
                await tx.RollbackAsync(ct);
            }

            // A bare throw keeps the original stack trace after the rollback.
            throw;
        }
        finally
        {
            // Освобождаем только собственную транзакцию.
            if (existingTx == null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// DFS materialization: walks childrenByParent edges top-down (stack),
    /// creates a node for every map: roots via CreateRoot, children via CreateWithParent
    /// from the parent's Path.
    /// </summary>
    private async Task DfsMaterializeAsync<TPath>(
        Microsoft.EntityFrameworkCore.DbSet<TPath> dbSet,
        Dictionary<Guid, List<Guid>> childrenByParent,
        List<Guid> roots,
        Dictionary<Guid, MapMetadata> metadata,
        CancellationToken ct)
        where TPath : BaseHierarchy, new()
    {
        var processed = new HashSet<Guid>();
        // Track the last created node for each MapId — used as parent when creating children.
        var createdByMapId = new Dictionary<Guid, TPath>();

        foreach (var rootId in roots)
        {
            var stack = new Stack<(Guid MapId, Guid? ParentMapId)>();
            stack.Push((rootId, null));

            while (stack.Count > 0)
            {
                var (mapId, parentMapId) = stack.Pop();

                // processed is shared across all roots. A map reached through a second parent or
                // root keeps only its first placement and its subtree is not walked again.
                if (!processed.Add(mapId))
                {
                    continue;
                }

                // A map without metadata gets no node, and its children are never pushed from
                // here.
                if (!metadata.TryGetValue(mapId, out var info))
                {
                    _logger.LogWarning(
                        "DfsMaterializeAsync: MapId={MapId} not found — skipping", mapId);
                    continue;
                }

                TPath node;
                if (parentMapId == null)
                {
                    node = BaseHierarchy.CreateRoot<TPath>(
                        mapId, info.Title, info.Level, info.Notation,
                        info.CreatedOn, info.Identifier, info.NotationVariant);
                }
                else
                {
                    // Path inherited: parent node is already in memory (created earlier in DFS).
                    var parentNode = createdByMapId[parentMapId.Value];
                    node = BaseHierarchy.CreateWithParent<TPath>(
                        mapId, parentNode.Path,
                        info.Title, info.Level, info.Notation,
                        info.CreatedOn, info.Identifier, info.NotationVariant);
                }

                node.UpdateApprovalStatus(info.ApprovalStatus, info.ApproveDate);
                dbSet.Add(node);
                createdByMapId[mapId] = node;

                if (childrenByParent.TryGetValue(mapId, out var children))
                {
                    // Reverse order so children are processed left-to-right.
                    for (var i = children.Count - 1; i >= 0; i--)
                    {
                        stack.Push((children[i], mapId));
                    }
                }
            }
        }

        // All nodes are added first and then saved in a single SaveChanges call.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Ensures both analytics paths exist, then moves the child subtree under the parent.
    /// </summary>
    public async Task AttachAnalyticAsync(Guid parentMapId, Guid childMapId, CancellationToken ct)
    {
        _logger.LogInformation("[DIAG] AttachAnalyticAsync: parent={ParentMapId}, child={ChildMapId}",
            parentMapId, childMapId);

        // The lock is taken first so that both path checks and the move run under it.
        await AcquireTreeLockAsync<AnalyticHierarchy>(ct);
        await EnsurePathExistsAsync<AnalyticHierarchy>(parentMapId, ct);
        await EnsurePathExistsAsync<AnalyticHierarchy>(childMapId, ct);
        await MoveSubtreeAsync<AnalyticHierarchy>(childMapId, parentMapId, ct);

        _logger.LogInformation("[DIAG] AttachAnalyticAsync: MoveSubtreeAsync completed for child={ChildMapId}",
            childMapId);
    }

    /// <summary>
    /// Отсоединяет поддерево аналитики дочерней карты от её родителей.
    /// </summary>
    public async Task DetachAnalyticAsync(Guid childMapId, CancellationToken ct)
    {
        await AcquireTreeLockAsync<AnalyticHierarchy>(ct);
        await EnsurePathExistsAsync<AnalyticHierarchy>(childMapId, ct);
        await DetachSubtreeAsync<AnalyticHierarchy>(childMapId, ct);
    }

    public async Task MaterializeLatestPublishedMapAsync(
        Guid mapId,
        CancellationToken ct)
    {
        // The highest PublishedVersionNumber is taken as the latest published version.
        var latestVersion = await _db.PublishedVersions
            .AsNoTracking()
            .Where(p => p.MapId == mapId)
            .OrderByDescending(p => p.PublishedVersionNumber)
            .FirstOrDefaultAsync(ct);

        if (latestVersion is null)
        {
            _logger.LogWarning(
                "Нет опубликованных версий для карты {MapId}, материализация пропущена", mapId);
            return;
        }

        // Only live edges from the branch behind the latest published version count. Distinct
        // collapses several edges to the same child.
        var childMapIds = await _db.ProductLinkEdges.AsNoTracking()
            .Where(e => e.ParentMapId == mapId && e.BranchId == latestVersion.SourceBranchId && !e.IsDeleted)
            .Select(e => e.ChildMapId)
            .Distinct()
            .ToArrayAsync(ct);

        await MaterializePublishedMapAsync(mapId, latestVersion.SourceBranchId, childMapIds, ct);
    }

    /// <summary>
    /// Puts the published map and its children (as published on publishBranchId) into the product
    /// tree, each child's subtree under the map.
    /// </summary>
    public async Task MaterializePublishedMapAsync(Guid mapId, Guid publishBranchId, IReadOnlyCollection<Guid> childMapIds, CancellationToken ct)
    {
        await AcquireTreeLockAsync<ProductHierarchy>(ct);
        await EnsurePathExistsAsync<ProductHierarchy>(mapId, ct);
        if (childMapIds.Count == 0)
            return;
        await EnsurePathExistsAsync<ProductHierarchy>(childMapIds, ct);
        await MoveSubtreeAsync<ProductHierarchy>(childMapIds.ToArray(), mapId, ct);
        _logger.LogDebug("Materialized product tree for map {MapId} (branch {BranchId}), {Count} children", mapId, publishBranchId, childMapIds.Count);
    }

    /// <summary>
    /// Отсоединяет поддерево дочерней карты в дереве продуктов, если последняя
    /// опубликованная версия родителя (<paramref name="parentMapId"/>) создана из ветки
    /// <paramref name="branchId"/>.
    /// </summary>
    public async Task DetachProductIfPublishedAsync(
        Guid parentMapId,
        Guid branchId,
        Guid childMapId,
        CancellationToken ct)
    {
        // The lock is taken before the published branch is read, so the check and the detach
        // happen under it.
        await AcquireTreeLockAsync<ProductHierarchy>(ct);

        // Source branch of the latest published version of parentMapId, if any.
        var publishedSourceBranchId = await _db.PublishedVersions
            .AsNoTracking()
            .Where(x => x.MapId == parentMapId)
            .OrderByDescending(x => x.PublishedVersionNumber)
            .Select(x => x.SourceBranchId)
            .FirstOrDefaultAsync(ct);

        // If the parent has no published version, or its latest one came from another branch, the
        // product tree is left untouched.
        if (publishedSourceBranchId == Guid.Empty || publishedSourceBranchId != branchId)
        {
            return;
        }

        await EnsurePathExistsAsync<ProductHierarchy>(childMapId, ct);
        await DetachSubtreeAsync<ProductHierarchy>(childMapId, ct);
    }

    /// <summary>
    /// Unified full tree rebuild (ProductTree and AnalyticTree).
    ///
    /// Algorithm: deletes all rows of the tree, then DFS materialization — reads childrenByParent
    /// edges top-down (stack) and creates a node with its Path for every map.
    /// </summary>
    private async Task RebuildFullTreeAsync<TPath>(
        DbSet<TPath> dbSet,
        IEnumerable<(Guid ParentId, Guid ChildId)> edges,
        IEnumerable<Guid> isolatedRootIds,
        CancellationToken ct)
        where TPath : BaseHierarchy, new()
    {
        var edgesList = edges.ToList();

        // Collect all node IDs involved in edges.
        var allIds = new HashSet<Guid>(
            edgesList.Select(e => e.ParentId)
                     .Concat(edgesList.Select(e => e.ChildId)));

        var childrenSet = new HashSet<Guid>(edgesList.Select(e => e.ChildId));

        // Roots = nodes with no incoming edges.
        var roots = allIds.Where(id => !childrenSet.Contains(id)).ToList();

        // Append isolated roots (e.g. published analytics mapIds with no edges).
        foreach (var isolated in isolatedRootIds)
        {
            // An isolated id already seen in an edge is not added as a second root.
            if (allIds.Add(isolated))
            {
                roots.Add(isolated);
            }
        }

        var metadata = await GetMapMetadataAsync(allIds, ct);

        // children per parent, sorted by CreatedOn ASC (deterministic).
        var childrenByParent = edgesList
            .GroupBy(e => e.ParentId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.ChildId).Distinct()
                      .OrderBy(id => metadata.TryGetValue(id, out var m) ? m.CreatedOn : DateTime.MaxValue)
                      .ToList());

        // Roots are ordered by CreatedOn so that the rebuild output is deterministic.
        roots = roots.Distinct()
                     .OrderBy(id => metadata.TryGetValue(id, out var m) ? m.CreatedOn : DateTime.MaxValue)
                     .ToList();

        await ExecuteInTreeTransactionAsync<TPath>(async () =>
        {
            // The delete and the DFS inserts run in one transaction. If the DFS fails, the
            // rollback also undoes the delete, but only when this service owns the transaction.
            await dbSet.ExecuteDeleteAsync(ct);
            await DfsMaterializeAsync(dbSet, childrenByParent, roots, metadata, ct);
        }, ct);
    }

    /// <summary>
    /// Полная перестройка дерева продуктов внутри транзакции дерева.
    /// </summary>
    public async Task RebuildProductTreeAsync(CancellationToken ct)
    {
        await ExecuteInTreeTransactionAsync<ProductHierarchy>(
            () => RebuildProductTreeCoreAsync(ct), ct);
    }
}
