using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Allocation;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.Allocation;

/// <summary>
/// Реализация <see cref="IMapRelatedAllocationSyncService"/>: синхронизация распределений подразделений
/// при мутациях связанных с картами сущностей.
/// </summary>
public sealed partial class MapRelatedAllocationSyncService : IMapRelatedAllocationSyncService
{
    private PSDatabaseContext _db;

    private IOrgStructureService _orgStructureService;

    /// <summary>
    /// Инициализирует синхронизацию с контекстом и сервисом орг-структур.
    /// </summary>
    public MapRelatedAllocationSyncService(
        PSDatabaseContext db,
        IOrgStructureService orgStructureService)
    {
        _db = db;
        _orgStructureService = orgStructureService;
    }

    /// <summary>
    /// Удаляет распределения, привязанные к удаляемой карте.
    /// </summary>
    public Task SyncOnMapDeleteAsync(Guid mapId, CancellationToken cancellationToken)
    {
        // This is a single bulk DELETE in the database that needs no SaveChanges; tracked entries
        // already loaded in this context keep their old state.
        return _db.AllocationEntries
            .Where(e => e.MapId == mapId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Синхронизация после переноса поддерева <see cref="ProductHierarchy"/>: распределения
    /// поддерева сверяются с распределениями карт-предков.
    /// </summary>
    public async Task SyncOnMapSubtreeMoveAsync(Guid movedMapId, CancellationToken cancellationToken)
    {
        // путь перемещённой карты в иерархии
        var movedHierarchy = await _db.ProductHierarchies
            .Where(p => p.MapId == movedMapId)
            .Select(p => new { p.Path })
            .FirstOrDefaultAsync(cancellationToken);

        // A map without a hierarchy row has no ancestors or subtree, so nothing is checked.
        if (movedHierarchy == null) return;

        LTree movedPath = movedHierarchy.Path;

        // распределения карт-предков (без самой перемещённой карты)
        MapAllocationRow[] ancestorAllocations = await _db.AllocationEntries
                .Where(ae => ae.Map.ProductHierarchy != null
                          && ae.Map.ProductHierarchy.MapId != movedMapId
                          && ae.Map.ProductHierarchy.Path.IsAncestorOf(movedPath))
                .Select(ae => new MapAllocationRow(ae.Id, ae.OrgUnitPath))
                .ToArrayAsync(cancellationToken);

        // If there are no ancestor allocations, the subtree query is skipped.
        if (ancestorAllocations.IsEmpty())
        {
            return;
        }

        // распределения всего перемещённого поддерева
        MapAllocationRow[] subtreeAllocations = await _db.AllocationEntries
                .Where(ae => ae.Map.ProductHierarchy != null
                          && ae.Map.ProductHierarchy.Path.IsDescendantOf(movedPath))
                .Select(ae => new MapAllocationRow(ae.Id, ae.OrgUnitPath))
                .ToArrayAsync(cancellationToken);

        if (subtreeAllocations.IsEmpty())
        {
            return;
        }

        await DeleteViolatingSubtreeAllocationsAsync(ancestorAllocations, subtreeAllocations, cancellationToken);
    }

    /// <summary>
    /// Синхронизация после присоединения дочерних карт к карте <paramref name="parentMapId"/>:
    /// распределения дочернего поддерева сверяются с распределениями родителя и его предков.
    /// </summary>
    public async Task SyncOnChildrenAttachedAsync(Guid parentMapId, CancellationToken cancellationToken)
    {
        // путь родительской карты в иерархии
        var parentHierarchy = await _db.ProductHierarchies
            .Where(p => p.MapId == parentMapId)
            .Select(p => new { p.Path })
            .FirstOrDefaultAsync(cancellationToken);

        if (parentHierarchy == null) return;

        LTree parentPath = parentHierarchy.Path;

        // распределения родительской карты и её предков
        MapAllocationRow[] ancestorAllocations = await _db.AllocationEntries
                .Where(ae => ae.Map.ProductHierarchy != null
                          && ae.Map.ProductHierarchy.Path.IsAncestorOf(parentPath))
                .Select(ae => new MapAllocationRow(ae.Id, ae.OrgUnitPath))
                .ToArrayAsync(cancellationToken);

        if (ancestorAllocations.IsEmpty())
        {
            return;
        }

        // распределения дочернего поддерева (без самой родительской карты)
        MapAllocationRow[] subtreeAllocations = await _db.AllocationEntries
                .Where(ae => ae.Map.ProductHierarchy != null
                          && ae.Map.ProductHierarchy.MapId != parentMapId
                          && ae.Map.ProductHierarchy.Path.IsDescendantOf(parentPath))
                .Select(ae => new MapAllocationRow(ae.Id, ae.OrgUnitPath))
                .ToArrayAsync(cancellationToken);

        if (subtreeAllocations.IsEmpty())
        {
            return;
        }

        await DeleteViolatingSubtreeAllocationsAsync(ancestorAllocations, subtreeAllocations, cancellationToken);
    }

    /// <summary>
    /// Удаляет распределения поддерева, чьё подразделение совпадает с подразделением распределения
    /// карты-предка или лежит с ним на одной ветви орг-структуры (одно — предок другого).
    /// </summary>
    private Task DeleteViolatingSubtreeAllocationsAsync(MapAllocationRow[] ancestorAllocations,
        MapAllocationRow[] subtreeAllocations, CancellationToken cancellationToken)
    {
        var ancestorPaths = ancestorAllocations.Select(a => a.OrgUnitPath.ToString()).ToHashSet();
        Guid[] violatingIds = subtreeAllocations
            .Where(s => ancestorPaths.Any(a => OnOneBranch(a, s.OrgUnitPath.ToString())))
            .Select(s => s.Id)
            .ToArray();

        return violatingIds.Length == 0
            ? Task.CompletedTask
            : _db.AllocationEntries.Where(e => violatingIds.Contains(e.Id)).ExecuteDeleteAsync(cancellationToken);
    }

    private static bool OnOneBranch(string a, string b) =>
        a == b || b.StartsWith(a + ".", StringComparison.Ordinal) || a.StartsWith(b + ".", StringComparison.Ordinal);

    /// <summary>
    /// Проекция для bulk-выборки позиций.
    /// </summary>
    private sealed record MapAllocationRow(Guid Id, LTree OrgUnitPath);
}
