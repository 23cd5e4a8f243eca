/*
 * Reconciles a parent map's analytic child links with the nested maps that its source branch's
 * event history references. The map aggregate is replayed from the source branch's events up to an
 * optional version, and its nodes' nested map ids become the desired children. Those ids are then
 * filtered to existing, non-deleted maps whose level fits the parent's notation and level. The
 * result is diffed against the parent's active MapLinkEdges. Stale edges are soft-deleted and new
 * edges get the target branch. After that the parent's ActivePointers row is upserted, the
 * materialized analytic tree is updated, and move and add notifications are sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Реализация эвристического восстановления связей с аналитиками (<see cref="IAnalyticLinkReconciler"/>).
///
/// ПРИНЦИП (привязка ТОЛЬКО к связям Map, НЕ к таблице Activity):
/// желаемый состав детей берётся из вложенных карт узлов, восстановленных по событиям ветки-источника;
/// дельта применяется к MapLinkEdge и ActivePointers напрямую.
///
/// Перед реконсиляцией запираем дерево аналитика (AcquireAnalyticTreeLockAsync).
/// </summary>
public class AnalyticLinkReconciler : IAnalyticLinkReconciler
{
    private readonly IEventStore _eventStore;
    private readonly PSDatabaseContext _db;
    private readonly ITreeMaterializerService _tree;
    private readonly ITreeChangeNotificationService _treeNotification;
    private readonly ILogger<AnalyticLinkReconciler> _logger;

    public AnalyticLinkReconciler(
        IEventStore eventStore,
        PSDatabaseContext db,
        ITreeMaterializerService tree,
        ITreeChangeNotificationService treeNotification,
        ILogger<AnalyticLinkReconciler> logger)
    {
        _eventStore = eventStore;
        _db = db;
        _tree = tree;
        _treeNotification = treeNotification;
        _logger = logger;
    }

    public async Task ReconcileAsync(
        Guid mapId,
        Guid sourceBranchId,
        Guid targetBranchId,
        long? upToVersion = null,
        CancellationToken ct = default)
    {
        // The lock is taken before any events or rows are read, so the diff below is computed
        // while holding it.
        await _tree.AcquireAnalyticTreeLockAsync(ct);

        // A null upToVersion becomes long.MaxValue, so every stored event of the source branch is
        // replayed.
        var version = upToVersion ?? long.MaxValue;
        var events = await _eventStore.LoadEventsAsync(mapId, sourceBranchId, version, ct);

        // The branch id is set before any event is applied. If the aggregate does not implement
        // IAggregateApplier, no events are applied, the desired set is empty, and every current
        // child is detached.
        var aggregate = new MapAggregate();
        (aggregate as IAggregateInternalSetter)?.SetBranchId(sourceBranchId);
        if (aggregate is IAggregateApplier applier)
        {
            foreach (var evt in events)
                applier.ApplyEvent(evt);
        }

        // Two nodes that point to the same nested map add only one id to the set.
        var desiredChildIds = aggregate.Nodes
            .Where(node => node.NestedMapId.HasValue)
            .Select(node => node.NestedMapId!.Value)
            .ToHashSet();

        var parent = await _db.Maps
            .AsNoTracking()
            .Where(map => map.Id == mapId && map.DeletedOn == null)
            .Select(map => new { map.Notation, map.Level })
            .FirstOrDefaultAsync(ct);

        // When the parent is missing or soft-deleted, the method returns before touching any edge
        // or pointer.
        if (parent == null)
        {
            _logger.LogWarning("ReconcileAsync: parent map {MapId} not found", mapId);
            return;
        }

        // Nested map ids that match no row, or only deleted rows, drop out here and are not
        // attached.
        var children = await _db.Maps
            .AsNoTracking()
            .Where(map => desiredChildIds.Contains(map.Id) && map.DeletedOn == null)
            .Select(map => new { map.Id, map.Level })
            .ToListAsync(ct);

        // Children whose level fails the hierarchy check are treated as not wanted, so an existing
        // edge to such a child is detached.
        var validChildIds = children
            .Where(child => MapHierarchyRules.IsValidChildLevel(parent.Notation, parent.Level, child.Level))
            .Select(child => child.Id)
            .ToHashSet();

        var activeEdges = await _db.MapLinkEdges
            .Where(e => e.ParentMapId == mapId && !e.IsDeleted)
            .ToListAsync(ct);

        var currentChildIds = activeEdges.Select(e => e.ChildMapId).ToHashSet();
        // Example: current {A, B} and valid {B, C} give toAttach [C] and toDetach [A]; B is left
        // alone.
        var toAttach = validChildIds.Except(currentChildIds).ToList();
        var toDetach = currentChildIds.Except(validChildIds).ToList();

        // With no difference, ActivePointers, the tree and notifications are all left unchanged.
        if (toAttach.Count == 0 && toDetach.Count == 0)
        {
            _logger.LogDebug(
                "ReconcileAsync: нет изменений связей для Map={MapId}, Branch={BranchId}",
                mapId, targetBranchId);
            return;
        }

        _logger.LogInformation(
            "ReconcileAsync: Map={MapId}, Source={SourceBranchId}, Target={TargetBranchId} — attach {AttachCount}, detach {DetachCount}",
            mapId, sourceBranchId, targetBranchId, toAttach.Count, toDetach.Count);

        var now = DateTimeOffset.UtcNow;

        // Edges are soft-deleted through IsDeleted rather than removed.
        foreach (var e in activeEdges.Where(e => toDetach.Contains(e.ChildMapId)))
        {
            e.IsDeleted = true;
            e.LastUpdatedAt = now;
        }

        foreach (var childId in toAttach)
        {
            // Ребёнок может быть привязан к другому родителю — снимаем прежние активные связи
            var staleEdges = await _db.MapLinkEdges
                .Where(e => e.ChildMapId == childId && !e.IsDeleted)
                .ToListAsync(ct);

            foreach (var stale in staleEdges)
            {
                stale.IsDeleted = true;
                stale.LastUpdatedAt = now;
            }

            _db.MapLinkEdges.Add(new MapLinkEdge
            {
                Id = Guid.NewGuid(),
                ParentMapId = mapId,
                ChildMapId = childId,
                BranchId = targetBranchId,
                LastUpdatedAt = now,
                IsDeleted = false,
            });
        }

        // The upsert is keyed on MapId, so the parent keeps a single pointer row, which is
        // switched to the target branch.
        await _db.Database.ExecuteSqlRawAsync(
            @"INSERT INTO ""BusinessKit"".""ActivePointers"" (""MapId"", ""BranchId"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2)
              ON CONFLICT (""MapId"") DO UPDATE SET
                ""BranchId"" = EXCLUDED.""BranchId"",
                ""LastUpdatedAt"" = EXCLUDED.""LastUpdatedAt""",
            [mapId, targetBranchId, now],
            ct);

        // Tree updates run after the edge and pointer changes, detaches first, then attaches.
        foreach (var detachedChildId in toDetach)
            await _tree.DetachAnalyticAsync(detachedChildId, ct);

        foreach (var attachedChildId in toAttach)
            await _tree.AttachAnalyticAsync(mapId, attachedChildId, ct);

        foreach (var detachedChildId in toDetach)
            await _treeNotification.NotifyMapMovedAsync(detachedChildId, mapId, null, Shared.Enums.TreeType.Analytic, ct);

        foreach (var attachedChildId in toAttach)
            await _treeNotification.NotifyMapAddedAsync(attachedChildId, mapId, Shared.Enums.TreeType.Analytic, ct);
    }
}
