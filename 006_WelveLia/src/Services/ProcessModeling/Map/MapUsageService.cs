/*
 * Finds which maps use a given map, reports whether maps have descendants, and redirects or
 * removes references to maps. Data is read without tracking from three places: reference edges,
 * the hierarchy rows whose dot-separated LTree paths give each map's ancestors, and map
 * projections that hold node lists. The injected branch resolver picks the branch for a host map
 * before its nodes are read or changed. RelinkAsync reuses GetReferenceNodeIdsAsync to find nodes,
 * then passes command batches to the map application service, which applies them to the host map's
 * draft.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Commands.Map.ReferencedMap;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using WelveLia.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Scoped service. It keeps no state between calls beyond the injected dependencies.
/// </summary>
public sealed class MapUsageService(
    PSDatabaseContext dbContext,
    IBranchResolverService branchResolver,
    IMapApplicationService mapApplicationService,
    ILogger<MapUsageService> logger) : IMapUsageService, IScopedService
{
    #region Поля и конструктор

    private PSDatabaseContext _context = dbContext;
    private IBranchResolverService _branchResolver = branchResolver;
    private IMapApplicationService _mapApplicationService = mapApplicationService;
    private ILogger<MapUsageService> _logger = logger;

    #endregion
    #region Статические константы

    /// <summary>
    /// Состояния апрува, в которых дочерняя карта считается «занятой».
    /// </summary>
    private static readonly ApprovalState[] ApprovementStatuses =
    [
        ApprovalState.Approval,
        ApprovalState.Approved,
        ApprovalState.ScheduledPublication,
        ApprovalState.Publication
    ];

    #endregion
    #region Общедоступные методы

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<LinksByProcessDto>> GetUsageAsync(
        Guid mapId,
        bool includeOriginalParent,
        bool includeSpace,
        CancellationToken ct = default)
    {
        // Hosts are the parent maps of edges that point at mapId and are not deleted. Distinct
        // keeps each host only once.
        var hostMapIds = await _context.MapReferenceEdges
            .AsNoTracking()
            .Where(edge => edge.ReferencedMapId == mapId && !edge.IsDeleted)
            .Select(edge => edge.ParentMapId)
            .Distinct()
            .ToListAsync(ct);

        // Optionally adds the map's hierarchical parent, taken from its LTree path, as a host even
        // when no edge links the two.
        if (includeOriginalParent)
        {
            var parentMapId = await GetParentMapIdAsync(mapId, ct);

            // The Contains check keeps the list free of duplicates, since the edge-derived ids are
            // already distinct.
            if (parentMapId.HasValue && !hostMapIds.Contains(parentMapId.Value))
                hostMapIds.Add(parentMapId.Value);
        }

        if (hostMapIds.Count == 0)
            return Array.Empty<LinksByProcessDto>();

        // A host id that has no hierarchy row, or whose map has DeletedOn set, is dropped here and
        // does not appear in the result.
        var hosts = await _context.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => hostMapIds.Contains(hierarchy.MapId) && hierarchy.Map.DeletedOn == null)
            .Select(hierarchy => new
            {
                MapId = hierarchy.MapId,
                Title = hierarchy.Title,
                Identifier = hierarchy.Identifier,
                Path = hierarchy.Path.ToString()
            })
            .ToListAsync(ct);

        // Keyed by root map id. Roots are loaded in one query only when spaces are requested.
        var spaceTitles = includeSpace
            ? await GetSpaceTitlesAsync(hosts.Select(host => RootMapIdOf(host.Path)), ct)
            : new Dictionary<Guid, string>();

        return hosts.Select(host =>
        {
            IdTitleDto<Guid>? space = null;

            if (includeSpace)
            {
                var rootMapId = RootMapIdOf(host.Path);

                // A host whose root cannot be parsed, or whose root has no hierarchy row, gets a
                // null Space.
                if (rootMapId.HasValue && spaceTitles.TryGetValue(rootMapId.Value, out var rootTitle))
                    space = new IdTitleDto<Guid>(rootMapId.Value, rootTitle);
            }

            return new LinksByProcessDto(
                Id: host.MapId,
                Version: 1,
                Number: host.Identifier ?? string.Empty,
                Title: host.Title,
                Space: space);
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Guid>> GetReferenceNodeIdsAsync(
        Guid hostMapId,
        Guid referencedMapId,
        CancellationToken ct = default)
    {
        // Резолвим ветку хост-карты через единый резолвер.
        var branchId = await _branchResolver.ResolveBranchAsync(hostMapId, ct);

        // An unresolved branch means there is no projection to search, so an empty list is
        // returned.
        if (branchId is null)
            return [];

        // Takes the node list of the first non-deleted projection for this map and branch.
        var nodes = await _context.MapProjections
            .AsNoTracking()
            .Where(map => map.MapId == hostMapId && map.BranchId == branchId && !map.IsDeleted)
            .Select(map => map.Nodes)
            .FirstOrDefaultAsync(ct);

        if (nodes is null)
            return [];

        // A node counts as a reference if either its ReferencedMapId or its NestedMapId equals the
        // target.
        return nodes
            .Where(node => node.Data is not null &&
                            (node.Data.ReferencedMapId == referencedMapId ||
                            node.Data.NestedMapId == referencedMapId))
            .Select(node => node.Id)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<MapChildrenState> GetChildrenStateAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct = default)
    {
        // With no input ids, both flags are false and no query runs.
        if (mapIds.Count == 0)
            return new MapChildrenState(HasChildsElements: false, HasChildsWithApprovementStatus: false);

        var paths = await _context.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => mapIds.Contains(hierarchy.MapId))
            .Select(hierarchy => hierarchy.Path.ToString())
            .ToListAsync(ct);

        // None of the given maps has a hierarchy row, so they can have no descendants.
        if (paths.Count == 0)
            return new MapChildrenState(HasChildsElements: false, HasChildsWithApprovementStatus: false);

        // Loads every other non-deleted hierarchy row into memory. Descendants are then found by
        // matching path prefixes.
        var descendants = await _context.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => !mapIds.Contains(hierarchy.MapId) &&
                                 hierarchy.Map.DeletedOn == null)
            .Select(hierarchy => new
            {
                MapId = hierarchy.MapId,
                Path = hierarchy.Path.ToString(),
                Status = hierarchy.Status
            })
            .ToListAsync(ct);

        // The trailing "." limits matches to real descendants. With path "a.b", a row with path
        // "a.b.c" matches, but "a.bc" and "a.b" itself do not.
        var matches = descendants
            .Where(descendant => paths.Any(path =>
                descendant.Path.StartsWith(path + ".", StringComparison.Ordinal)))
            .ToList();

        // The second flag is true when at least one descendant is in one of the approval states
        // listed in ApprovementStatuses.
        return new MapChildrenState(
            HasChildsElements: matches.Count > 0,
            HasChildsWithApprovementStatus: matches.Exists(
                descendant => ApprovementStatuses.Contains(descendant.Status)));
    }

    /// <inheritdoc />
    public async Task<int> RelinkAsync(
        UserDto user,
        IReadOnlyCollection<Guid> referencedMapIds,
        Guid? newReferencedMapId,
        CancellationToken ct = default)
    {
        // Returns the number of commands applied, not the number of edges or hosts processed.
        if (referencedMapIds.Count == 0)
            return 0;

        // Рёбра, которые нужно переназначить. Снятые рёбра (IsDeleted) не трогаем.
        var edges = await _context.MapReferenceEdges
            .AsNoTracking()
            .Where(edge => referencedMapIds.Contains(edge.ReferencedMapId) && !edge.IsDeleted)
            .Select(edge => new { edge.ParentMapId, edge.ReferencedMapId })
            .ToListAsync(ct);

        if (edges.Count == 0)
            return 0;

        // When a new target is given, its title is loaded once and used as the reason for every
        // redirect command. When no target is given, nodes are removed instead.
        var reason = newReferencedMapId is null
            ? null
            : await _context.Maps
                .AsNoTracking()
                .Where(map => map.Id == newReferencedMapId.Value)
                .Select(map => map.Title)
                .FirstOrDefaultAsync(ct);

        var relinkedCount = 0;

        // Each host map is handled separately because commands are applied per map and per branch.
        foreach (var hostEdges in edges.GroupBy(edge => edge.ParentMapId))
        {
            // Резолвим ветку хоста через резолвер.
            var branchId = await _branchResolver.ResolveBranchAsync(hostEdges.Key, ct);

            // A host whose branch cannot be resolved is logged and skipped. The other hosts are
            // still processed.
            if (branchId is null)
            {
                _logger.LogWarning(
                    "Не найдена ветка карты {MapId} для переназначения ссылок",
                    hostEdges.Key);
                continue;
            }

            var commands = new List<BaseMapCommand>();

            // Node ids are looked up once for each distinct referenced map. That lookup resolves
            // the host's branch again on its own.
            foreach (var referencedMapId in hostEdges.Select(edge => edge.ReferencedMapId).Distinct())
            {
                var nodeIds = await GetReferenceNodeIdsAsync(hostEdges.Key, referencedMapId, ct);

                foreach (var nodeId in nodeIds)
                {
                    var actionId = Guid.NewGuid();

                    // A null target produces a command that removes the node. Otherwise the node
                    // is pointed at the new map, with the new map's title as the reason.
                    BaseMapCommand command = newReferencedMapId is null
                        ? new RemoveNodeMapCommand(nodeId) { ActionId = actionId }
                        : new ReferencedMapCommand(nodeId, newReferencedMapId.Value, reason!) { ActionId = actionId };

                    commands.Add(command);
                }
            }

            if (commands.Count == 0)
                continue;

            // Every command in one host's batch gets the same server timestamp, in Unix
            // milliseconds.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            foreach (var command in commands)
                command.ServerTimestamp = timestamp;

            // Применяем команды к черновику хост-карты
            await _mapApplicationService.ApplyBatchChangesToDraftAsync(
                user,
                hostEdges.Key,
                branchId.Value,
                commands,
                ct: ct);

            // The count grows only after the batch has been applied. If
            // ApplyBatchChangesToDraftAsync throws, the whole method stops, and earlier hosts keep
            // their changes.
            relinkedCount += commands.Count;
        }

        return relinkedCount;
    }

    #endregion
    #region Приватные методы

    /// <summary>Возвращает идентификатор родительской карты по LTree-пути.</summary>
    private async Task<Guid?> GetParentMapIdAsync(Guid mapId, CancellationToken ct)
    {
        // The first hierarchy row for the map gives its path as text. For example, the path
        // "r.p.m" yields the labels r, p and m.
        var path = await _context.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => hierarchy.MapId == mapId)
            .Select(hierarchy => hierarchy.Path.ToString())
            .FirstOrDefaultAsync(ct);

        if (string.IsNullOrEmpty(path))
            return null;

        var labels = path.Split('.');

        // The second-to-last label is the parent, p in "r.p.m". A path with a single label is a
        // root, so it has no parent and null is returned.
        return labels.Length <= 1
            ? null
            : labels[^2].FromLTreeLabel();
    }

    /// <summary>Возвращает заголовки рабочих областей — корневых карт по идентификаторам.</summary>
    private async Task<Dictionary<Guid, string>> GetSpaceTitlesAsync(
        IEnumerable<Guid?> rootMapIds,
        CancellationToken ct)
    {
        // Null roots and repeated roots are removed before the query, so each root is looked up
        // once.
        var ids = rootMapIds
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        if (ids.Count == 0)
            return new Dictionary<Guid, string>();

        // ToDictionaryAsync throws if two rows share a MapId, so this relies on one hierarchy row
        // per map.
        return await _context.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => ids.Contains(hierarchy.MapId))
            .ToDictionaryAsync(
                hierarchy => hierarchy.MapId,
                hierarchy => hierarchy.Title,
                ct);
    }

    /// <summary>Возвращает идентификатор рабочей области (корневой карты) по LTree-пути.</summary>
    private static Guid? RootMapIdOf(string? path)
    {
        // The first label of the path is the root map. For "r.p.m", that is r.
        if (string.IsNullOrEmpty(path))
            return null;

        return path.Split('.')[0].FromLTreeLabel();
    }

    #endregion
}
