using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Npgsql;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.ViewModels;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;


using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Сервис для упрощённых запросов дерева процессного моделировщика.
/// </summary>
public class TreeQueryService
{
    private IAccessEvaluationService _accessEvaluationService;
    private readonly PSDatabaseContext _dbContext;
    private readonly ILogger<TreeQueryService> _logger;

    public TreeQueryService(
        PSDatabaseContext dbContext,
        ILogger<TreeQueryService> logger,
        IAccessEvaluationService accessEvaluationService)
    {
        _accessEvaluationService = accessEvaluationService;
        _dbContext = dbContext;
        _logger = logger;
    }

    #region Simple Tree (NEW API)

    /// <summary>
    /// Получить упрощённое дерево без метрик и временных данных.
    /// </summary>
    /// <param name="treeType">Тип дерева.</param>
    /// <param name="user">Пользователь.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Упрощённое представление ветвей.</returns>
    public async Task<IReadOnlyCollection<SimpleTreeNodeDto>> GetSimpleTreeAsync(
        TreeType treeType,
        UserDto user,
        CancellationToken ct)
    {
        // Any TreeType other than Product or Analytic throws ArgumentOutOfRangeException before
        // the database is queried.
        return treeType switch
        {
            TreeType.Product => await GetSimpleProductTreeAsync(user, ct),
            TreeType.Analytic => await GetSimpleAnalyticTreeAsync(user, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    /// <summary>
    /// The whole table is loaded ordered by Path, and the same unfiltered list serves as numbering
    /// context, so process numbers match those of the full tree even when access hides siblings.
    /// </summary>
    private async Task<IReadOnlyCollection<SimpleTreeNodeDto>> GetSimpleProductTreeAsync(UserDto user, CancellationToken ct)
    {
        var allHierarchies = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var (hierarchies, accessRolesByMapId) = await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Product, ct);
        return MapToSimpleTreeNodes(hierarchies, accessRolesByMapId, allHierarchies);
    }

    private async Task<IReadOnlyCollection<SimpleTreeNodeDto>> GetSimpleAnalyticTreeAsync(UserDto user, CancellationToken ct)
    {
        // One stopwatch is restarted per phase, so each logged figure covers only its own phase;
        // the output appears only at Trace level.
        var sw = Stopwatch.StartNew();

        var allHierarchies = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var dbMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var (hierarchies, accessRolesByMapId) = await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Analytic, ct);
        var accessMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var dto = MapToSimpleTreeNodes(hierarchies, accessRolesByMapId, allHierarchies);
        _logger.LogTrace(
            "[DIAG] SimpleAnalytic: db={DbMs}ms access={AccessMs}ms map={MapMs}ms rows={Rows}",
            dbMs, accessMs, sw.ElapsedMilliseconds, hierarchies.Count);

        return dto;
    }

    /// <summary>
    /// Маппинг в SimpleTreeNodeDto с проверкой прав доступа.
    /// </summary>
    /// <param name="hierarchies">Отфильтрованные иерархии для вывода.</param>
    /// <param name="accessRolesByMapId">Разрешённые иерархии с правами.</param>
    /// <param name="numberingContext">Полная коллекция для вычисления ProcessNumber (опц.).</param>
    private static IReadOnlyCollection<SimpleTreeNodeDto> MapToSimpleTreeNodes<T>(
        IReadOnlyCollection<T> hierarchies,
        Dictionary<string, AccessRole> accessRolesByMapId,
        IReadOnlyCollection<T>? numberingContext = null)
        where T : BaseHierarchy
    {
        // Для ProcessNumber используем расширенный контекст (ancestors+siblings) если доступен
        var numberingSource = numberingContext is { Count: > 0 }
            ? hierarchies.Concat(numberingContext).DistinctBy(h => h.MapId).ToList()
            : hierarchies;
        // Output rows come first in Concat, so DistinctBy keeps their copy when a MapId is also in
        // the context. Without a context, hierarchies is used as is, and ToDictionary throws if a
        // MapId repeats.
        var levelByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Level);
        var identifierByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Identifier);
        var autoIdentifierByMapId = ComputeAutoIdentifiers(numberingSource);

        // Rights come only from accessRolesByMapId, keyed by MapId.ToString(). A node shown only
        // because a descendant is accessible has no entry, so all three flags are false.
        return hierarchies
            .Select(h => new SimpleTreeNodeDto
            {
                Id = h.MapId,
                ParentId = ExtractParentId(h.Path),
                Title = h.Title,
                Status = h.Status,
                ApproveDate = h.ApproveDate,
                ProcessNumber = ComputeProcessNumber(
                    h.Path,
                    h.Level,
                    levelByMapId,
                    identifierByMapId,
                    autoIdentifierByMapId),

                // Простая проверка прав из словаря
                IsAllowToNavigate = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out var r) && r.HasFlag(AccessRole.Reader),
                IsAllowToRemove = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out r) && r.HasFlag(AccessRole.FullAccess),
                IsAllowToEdit = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out r) && r.HasFlag(AccessRole.Editor)
            })
            .ToList();
    }

    /// <summary>
    /// Упрощённый DTO для дерева без метрик.
    /// </summary>
    public record SimpleTreeNodeDto
    {
        public Guid Id { get; init; }

        public Guid? ParentId { get; init; }

        public string Title { get; init; } = string.Empty;

        public ApprovalState Status { get; init; }

        public DateTime? ApproveDate { get; init; }

        public string ProcessNumber { get; init; } = string.Empty;

        /// <summary>
        /// The required flags must be set in every object initializer or the code does not compile;
        /// IsAllowToEdit defaults to false.
        /// </summary>
        public required bool IsAllowToRemove { get; init; }

        public bool IsAllowToEdit { get; init; }

        public required bool IsAllowToNavigate { get; init; }
    }

    #endregion

    #region Common

    /// <summary>
    /// Оптимизированный DTO для узла дерева.
    /// </summary>
    public record TreeNodeDto
    {
        public Guid Id { get; init; }

        public Guid? ParentId { get; init; }

        public string Title { get; init; } = string.Empty;

        public byte Level { get; init; }

        public string Notation { get; init; } = string.Empty;

        public string? NotationVariant { get; init; }

        public ApprovalState Status { get; init; }

        public DateTime? ApproveDate { get; init; }

        public bool IsSpace { get; init; }

        public bool IsRoot { get; init; }

        public required bool IsAllowToRemove { get; init; }

        public bool IsAllowToEdit { get; init; }

        public required bool IsAllowToNavigate { get; init; }

        public int Depth { get; init; }

        public string ProcessNumber { get; init; } = string.Empty;

        public string Identifier { get; init; }

        public bool HasDuplicateIdentifier { get; init; }

        public bool IsFavorite { get; init; }

        public DateTime CreatedOn { get; init; }
    }

    /// <summary>
    /// Все узлы в одном массиве (вместо вложенных children).
    /// </summary>
    public async Task<IReadOnlyCollection<TreeNodeDto>> GetFullTreeAsync(
        TreeType treeType,
        UserDto user,
        CancellationToken ct)
    {
        // Favourites load before the tree type is checked, so a blank user id fails with
        // AccessDeniedException even for an invalid type.
        var favoriteMapIds = await GetFavoriteMapIdsForUserAsync(user.Id.ToString(), ct);

        return treeType switch
        {
            TreeType.Product => await GetFullProductTreeAsync(user, favoriteMapIds, ct),
            TreeType.Analytic => await GetFullAnalyticTreeAsync(user, favoriteMapIds, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetFullProductTreeAsync(
        UserDto user,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct)
    {
        var allHierarchies = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Product, ct);
        return MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, allHierarchies);
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetFullAnalyticTreeAsync(
        UserDto user,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var allHierarchies = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var dbMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Analytic, ct);
        var accessMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var dto = MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, allHierarchies);
        _logger.LogTrace(
            "[DIAG] FullAnalytic: db={DbMs}ms access={AccessMs}ms map={MapMs}ms rows={Rows}",
            dbMs, accessMs, sw.ElapsedMilliseconds, hierarchies.Count);

        return dto;
    }

    /// <summary>
    /// Загружает ID картографий, добавленных пользователем в избранное.
    /// </summary>
    private async Task<HashSet<Guid>> GetFavoriteMapIdsForUserAsync(
        string userId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new AccessDeniedException();

        var favoriteIds = await _dbContext.UserFavoriteMaps
            .Where(f => f.UserId == userId)
            .Select(f => f.MapId)
            .ToListAsync(ct);

        // The set drops favourites that repeat for the same map.
        var result = new HashSet<Guid>();
        foreach (var id in favoriteIds)
            result.Add(id);

        return result;
    }

    /// <summary>
    /// Маппинг в TreeNodeDto с проверкой прав доступа.
    /// </summary>
    /// <param name="hierarchies">Отфильтрованные иерархии для вывода.</param>
    /// <param name="favoriteMapIds">Множество ID избранных картографий.</param>
    /// <param name="accessRolesByMapId">Разрешённые иерархии с правами.</param>
    /// <param name="numberingContext">Полная коллекция для вычисления ProcessNumber (опц.).</param>
    private static IReadOnlyCollection<TreeNodeDto> MapToFullTreeNodes<T>(
        IReadOnlyCollection<T> hierarchies,
        HashSet<Guid> favoriteMapIds,
        Dictionary<string, AccessRole> accessRolesByMapId,
        IReadOnlyCollection<T>? numberingContext = null)
        where T : BaseHierarchy
    {
        // Для ProcessNumber используем расширенный контекст (ancestors+siblings) если доступен
        var numberingSource = numberingContext is { Count: > 0 }
            ? hierarchies.Concat(numberingContext).DistinctBy(h => h.MapId).ToList()
            : hierarchies;
        // The same rule as the simple mapping applies: output rows win in DistinctBy, and without
        // a context a repeated MapId makes ToDictionary throw.
        var levelByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Level);
        var identifierByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Identifier);
        var autoIdentifierByMapId = ComputeAutoIdentifiers(numberingSource);

        // Проверка дубликатов — на всём выводимом массиве
        var duplicateIdentifierMapIds = ComputeDuplicateIdentifiers(hierarchies);

        // IsSpace comes from the stored Level, while IsRoot and Depth come from the label count of
        // the path. They are computed independently and need not agree. A node with no rights
        // entry gets all three access flags false.
        return hierarchies
            .Select(h => new TreeNodeDto
            {
                Id = h.MapId,
                ParentId = ExtractParentId(h.Path),
                Title = h.Title,
                Level = h.Level,
                Notation = h.Notation,
                NotationVariant = h.NotationVariant,
                Status = h.Status,
                ApproveDate = h.ApproveDate,
                IsSpace = h.Level == 1,
                IsRoot = GetPathDepth(h.Path) == 1,  // Корневой = глубина пути 1
                Depth = GetPathDepth(h.Path),
                ProcessNumber = ComputeProcessNumber(
                    h.Path,
                    h.Level,
                    levelByMapId,
                    identifierByMapId,
                    autoIdentifierByMapId),
                Identifier = h.Identifier,
                HasDuplicateIdentifier = duplicateIdentifierMapIds.Contains(h.MapId),
                IsFavorite = favoriteMapIds.Contains(h.MapId),

                // Простая проверка прав из словаря
                IsAllowToRemove = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out var r) && r.HasFlag(AccessRole.FullAccess),
                IsAllowToEdit = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out r) && r.HasFlag(AccessRole.Editor),
                IsAllowToNavigate = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out r) && r.HasFlag(AccessRole.Reader),
                CreatedOn = h.CreatedOn
            })
            .ToList();
    }

    /// <summary>
    /// Находит множество MapId, у которых есть дубликат по идентификатору внутри одного родителя.
    /// Группирует по (parentId, identifier) — не-пустые идентификаторы с Count&gt;1 в группе.
    /// </summary>
    private static HashSet<Guid> ComputeDuplicateIdentifiers<T>(IReadOnlyCollection<T> hierarchies)
        where T : BaseHierarchy
    {
        // Only the rows being output are compared, so a twin hidden by access or by filters is not
        // flagged. Top-level nodes with no parent are never checked, and empty identifiers are
        // skipped. The comparison is the default ordinal, case-sensitive string equality. Every
        // member of a group is flagged, including the first one created.
        var duplicates = new HashSet<Guid>();
        var byParent = hierarchies
            .GroupBy(h => ExtractParentId(h.Path))
            .Where(g => g.Key != null)
            .ToList();

        foreach (var parentGroup in byParent)
        {
            var idGroups = parentGroup
                .Where(h => !string.IsNullOrEmpty(h.Identifier))
                .GroupBy(h => h.Identifier)
                .ToList();

            foreach (var idGroup in idGroups)
            {
                if (idGroup.Count() <= 1)
                    continue;

                foreach (var dup in idGroup)
                    duplicates.Add(dup.MapId);
            }
        }

        return duplicates;
    }

    /// <summary>
    /// Глубина пути (число уровней).
    /// Корневой элемент имеет глубину 1, его дети — 2, и т.д.
    /// </summary>
    /// <param name="path">LTree путь.</param>
    /// <returns>Глубина пути.</returns>
    private static int GetPathDepth(Microsoft.EntityFrameworkCore.LTree path)
    {
        // Example: "s" has depth 1 and "s.a.b" has depth 3. An empty path gives 0, so such a node
        // is neither root nor depth 1.
        var pathString = path.ToString();
        if (string.IsNullOrEmpty(pathString))
            return 0;

        return pathString.Split('.', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    #endregion

    #region Dynamic Tree

    /// <summary>
    /// Динамическая подгрузка поддерева с серверной фильтрацией.
    /// </summary>
    public async Task<IReadOnlyCollection<TreeNodeDto>> GetDynamicTreeAsync(
        TreeType treeType,
        TreeQueryParams queryParams,
        UserDto user,
        CancellationToken ct)
    {
        var favoriteMapIds = await GetFavoriteMapIdsForUserAsync(user.Id.ToString(), ct);

        return treeType switch
        {
            TreeType.Product => await GetDynamicProductTreeAsync(queryParams, favoriteMapIds, user, ct),
            TreeType.Analytic => await GetDynamicAnalyticTreeAsync(queryParams, favoriteMapIds, user, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetDynamicProductTreeAsync(
        TreeQueryParams queryParams,
        HashSet<Guid> favoriteMapIds,
        UserDto user,
        CancellationToken ct)
    {
        var query = _dbContext.ProductHierarchies.AsNoTracking();

        // Применяем фильтры
        query = ApplyBaseFilters(query, queryParams);

        // Фильтруем по ParentIds через LTree пути
        if (queryParams.ParentIds is { Count: > 0 })
        {
            // This narrows the query before loading. The node's own ltree path also counts as its
            // descendant, so each parent row stays in the set until FilterDirectChildren runs.
            query = await ApplyParentIdsFilterAsync(query, _dbContext.ProductHierarchies, queryParams.ParentIds, ct);
        }

        // Загружаем данные
        var rootHierarchies = await query
            .OrderBy(h => h.Level == 1 ? 0 : 1) // Пространства первыми
            .ThenBy(h => h.CreatedOn)           // Раньше созданные первыми
            .ToListAsync(ct);

        // Фильтруем по точному parent при FullBranch=false
        rootHierarchies = FilterDirectChildren(rootHierarchies, queryParams);

        // Динамически подгружаем parents если нужно
        if (queryParams.WithParents && rootHierarchies.Count > 0)
        {
            // The returned list is sorted by path string, which replaces the spaces-first,
            // CreatedOn order above; without WithParents that order is kept. The step is skipped
            // when nothing matched, so an empty filter result stays empty.
            rootHierarchies = await IncludeParentsProductAsync(rootHierarchies, ct);
        }

        // The loaded list is the output. Without WithParents, ancestors and siblings are loaded
        // into a separate numbering context so numbers match the full tree.
        var allHierarchies = queryParams.WithParents
            ? rootHierarchies
            : await IncludeParentsProductAsync(rootHierarchies.ToList(), ct);

        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, rootHierarchies, TreeType.Product, ct);
        return MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, allHierarchies);
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetDynamicAnalyticTreeAsync(
        TreeQueryParams queryParams,
        HashSet<Guid> favoriteMapIds,
        UserDto user,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var query = _dbContext.AnalyticHierarchies.AsNoTracking();

        // Применяем фильтры
        query = ApplyBaseFilters(query, queryParams);

        // Фильтруем по ParentIds через LTree пути
        if (queryParams.ParentIds is { Count: > 0 })
        {
            query = await ApplyParentIdsFilterAsync(query, _dbContext.AnalyticHierarchies, queryParams.ParentIds, ct);
        }
        var filterMs = sw.ElapsedMilliseconds;

        // Загружаем данные
        sw.Restart();
        var rootHierarchies = await query
            .OrderBy(h => h.Level == 1 ? 0 : 1) // Пространства первыми
            .ThenBy(h => h.CreatedOn)           // Раньше созданные первыми
            .ToListAsync(ct);
        var dbMs = sw.ElapsedMilliseconds;

        // Фильтруем по точному parent при FullBranch=false
        sw.Restart();
        // Direct-child filtering runs before parents are added, so the ancestors and siblings
        // loaded next are never removed by it.
        rootHierarchies = FilterDirectChildren(rootHierarchies, queryParams);

        // Динамически подгружаем parents если нужно
        if (queryParams.WithParents && rootHierarchies.Count > 0)
        {
            rootHierarchies = await IncludeParentsAnalyticAsync(rootHierarchies, ct);
        }
        var parentsMs = sw.ElapsedMilliseconds;

        // Access + map
        sw.Restart();
        var allHierarchies = queryParams.WithParents
            ? rootHierarchies
            : await IncludeParentsAnalyticAsync(rootHierarchies.ToList(), ct);
        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, rootHierarchies, TreeType.Analytic, ct);
        var accessMs = sw.ElapsedMilliseconds;
        sw.Restart();

        _logger.LogTrace(
            "[DIAG] DynamicAnalytic: filter={FilterMs}ms db={DbMs}ms parents={ParentsMs}ms access={AccessMs}ms rows={Rows}",
            filterMs, dbMs, parentsMs, accessMs, hierarchies.Count);
        return MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, allHierarchies);
    }

    // ==================== ХЕЛПЕРЫ ====================

    /// <summary>
    /// Фильтрует иерархии до прямых детей (текущий уровень).
    /// Исключает родителей из динамической подгрузки parents.
    /// </summary>
    private static List<T> FilterDirectChildren<T>(List<T> hierarchies, TreeQueryParams queryParams)
        where T : BaseHierarchy
    {
        // This applies only when FullBranch is false and ParentIds is non-empty. It keeps rows
        // whose parent label is one of ParentIds, which also drops the parent rows themselves. In
        // every other case the list passes through unchanged, so FullBranch has no effect without
        // ParentIds.
        if (!queryParams.FullBranch && queryParams.ParentIds is { Count: > 0 })
        {
            var parentIdSet = queryParams.ParentIds.ToHashSet();
            return hierarchies
                .Where(h => ExtractParentId(h.Path) is Guid parentId && parentIdSet.Contains(parentId))
                .ToList();
        }
        return hierarchies;
    }

    /// <summary>
    /// Применяет базовые фильтры (Status, Search) к запросу.
    /// </summary>
    private static IQueryable<T> ApplyBaseFilters<T>(
        IQueryable<T> query,
        TreeQueryParams queryParams)
        where T : BaseHierarchy
    {
        // Фильтр по статусу
        if (queryParams.Status.HasValue)
        {
            query = query.Where(h => (int)h.Status == (int)queryParams.Status.Value);
        }

        // Поиск по тексту (ILIKE — case-insensitive поиск в PostgreSQL)
        if (!string.IsNullOrWhiteSpace(queryParams.Search))
        {
            // ILike is already case-insensitive. The term is wrapped in % so that it matches
            // anywhere in Title. These filters touch only the loaded set; parents and siblings
            // added later through WithParents bypass them.
            var searchLower = queryParams.Search.ToLower();
            query = query.Where(h => EF.Functions.ILike(h.Title, $"%{searchLower}%"));
        }

        return query;
    }

    /// <summary>
    /// Применяет фильтр по ParentIds через LTree пути.
    /// Оставляет потомков выбранных родителей.
    /// </summary>
    private async Task<IQueryable<T>> ApplyParentIdsFilterAsync<T>(
        IQueryable<T> query,
        DbSet<T> dbSet,
        List<Guid> parentIds,
        CancellationToken ct)
        where T : BaseHierarchy
    {
        // Загружаем пути указанных родителей
        var parentPaths = await dbSet
            .AsNoTracking()
            .Where(h => parentIds.Contains(h.MapId))
            .Select(h => h.Path)
            .ToListAsync(ct);

        // Parent ids with no row are ignored. Only when none of them is found does the query
        // become empty, rather than unfiltered.
        if (parentPaths.Count == 0)
            return query.Where(_ => false); // Если родитель не найден - возвращаем пустой результат

        // Создаём OR условия для каждого пути родителя
        IQueryable<T>? combinedQuery = null;

        // Each parent adds one query, joined with Union, which also collapses rows reached through
        // two overlapping parents.
        foreach (var parentPath in parentPaths)
        {
            // Все потомки родителя; прямые дети отбираются в FilterDirectChildren
            var childrenQuery = query
                .Where(h => h.Path.IsDescendantOf(parentPath));

            combinedQuery = combinedQuery == null
                ? childrenQuery
                : combinedQuery.Union(childrenQuery);
        }

        // combinedQuery is always set here, since parentPaths is non-empty and the loop runs at
        // least once.
        return combinedQuery ?? query.Where(_ => false);
    }

    /// <summary>
    /// Динамически подгружает объекты-родители если их нет в текущей выборке.
    /// Для ProductHierarchy.
    /// </summary>
    private Task<List<ProductHierarchy>> IncludeParentsProductAsync(
        List<ProductHierarchy> hierarchies,
        CancellationToken ct)
    {
        return IncludeParentsAsync(hierarchies, _dbContext.ProductHierarchies, ct);
    }

    /// <summary>
    /// Динамически подгружает объекты-родители если их нет в текущей выборке.
    /// Для AnalyticHierarchy.
    /// </summary>
    private Task<List<AnalyticHierarchy>> IncludeParentsAnalyticAsync(
        List<AnalyticHierarchy> hierarchies,
        CancellationToken ct)
    {
        return IncludeParentsAsync(hierarchies, _dbContext.AnalyticHierarchies, ct);
    }

    /// <summary>
    /// Динамически подгружает объекты-родители и соседей узлов если их нет в текущей выборке.
    /// Возвращает соседей даже если они не соответствуют фильтру.
    /// </summary>
    private static async Task<List<T>> IncludeParentsAsync<T>(
        List<T> hierarchies,
        DbSet<T> dbSet,
        CancellationToken ct)
        where T : BaseHierarchy
    {
        // Собираем ID родителей которых нет в текущем результате
        var existingIds = hierarchies
            .Select(h => h.MapId)
            .ToHashSet();

        var parentIds = new HashSet<Guid>();

        // Собираем все parent ID из результатов
        foreach (var h in hierarchies)
        {
            // Every label except the node's own is an ancestor id. This collects the whole chain
            // up to the space, not just the direct parent.
            foreach (var id in h.Path.SplitIntoGuid())
            {
                if (id != h.MapId)  // не сам объект
                {
                    parentIds.Add(id);
                }
            }
        }

        // Удаляем те что уже есть
        var missingParentIds = parentIds.Except(existingIds).ToList();

        // Загружаем недостающих родителей
        if (missingParentIds.Count > 0)
        {
            var parentEntities = await dbSet
                .AsNoTracking()
                .Where(h => missingParentIds.Contains(h.MapId))
                .ToListAsync(ct);

            // The caller's list is extended in place and is also the list returned. existingIds
            // tracks its contents so later steps add no duplicates.
            hierarchies.AddRange(parentEntities);
            existingIds.UnionWith(parentEntities.Select(e => e.MapId));
        }

        // Загружаем соседей (siblings): путь родителя и глубина узла, по одному разу на родителя
        var parentDepthGroups = hierarchies
            .Select<T, (LTree ParentPath, int Depth)?>(h =>
            {
                // Groups are built after ancestors are added, so siblings of every loaded ancestor
                // are fetched as well. Example: node s.a.b yields parent path s.a with depth 3; a
                // one-label space yields nothing.
                var labels = h.Path.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries);
                if (labels.Length < 2)
                    return null;

                return (new LTree(string.Join('.', labels[..^1])), labels.Length);
            })
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .GroupBy(x => x.ParentPath.ToString())
            .Select(g => g.First())
            .ToList();

        // This issues one database query per distinct parent path. grandParentPath holds the
        // node's parent path, and the depth taken from the group's first member is shared by all
        // children of that path.
        foreach (var (grandParentPath, depth) in parentDepthGroups)
        {
            // Загружаем все узлы той же глубины под тем же родителем
            var siblings = await dbSet
                .AsNoTracking()
                .Where(h => h.Path.IsDescendantOf(grandParentPath) &&
                           h.Path.NLevel == depth)
                .ToListAsync(ct);

            // Добавляем соседей (даже если они не прошли фильтр)
            var newSiblings = siblings
                .Where(s => !existingIds.Contains(s.MapId))
                .ToList();

            // Siblings are added even if they failed the Status or Search filters, which is what
            // WithParents asks for.
            hierarchies.AddRange(newSiblings);
            existingIds.UnionWith(newSiblings.Select(s => s.MapId));
        }

        // Возвращаем обновленный список
        return hierarchies.OrderBy(h => h.Path.ToString()).ToList();
    }

    /// <summary>
    /// Загружает полный контекст узлов: ancestors + siblings.
    /// Используется для вычисления авто-инкремента identifier = позиция среди siblings.
    /// </summary>
    private async Task<List<T>> LoadAncestorsWithSiblingsAsync<T>(
        Microsoft.EntityFrameworkCore.LTree rootPath,
        DbSet<T> dbSet,
        CancellationToken ct)
        where T : BaseHierarchy
    {
        // The loaded rows are the root's ancestors and the siblings at every level of that chain.
        // This is the set needed to number the root exactly as the full tree does.
        var pathLabels = rootPath.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A single-label root is a space and has no ancestors. The context is then empty, and
        // numbering falls back to the subtree rows alone.
        if (pathLabels.Length <= 1)
            return new List<T>();

        // Schema and table come from the EF model, with "public" used when no schema is set. The
        // names are double-quoted so their case is kept as mapped.
        var entityType = _dbContext.Model.FindEntityType(typeof(T))!;
        var schema = entityType.GetSchema() ?? "public";
        var tableName = entityType.GetTableName();
        var qualifiedTable = $"\"{schema}\".\"{tableName}\"";

        var ids = new List<Guid>();

        // 1 SQL — прямые предки + их siblings (только поле MapId)
        {
            var parts = new List<string>();
            var parameters = new List<Npgsql.NpgsqlParameter>();

            // Всегда включаем корневое пространство
            var spaceGuid = pathLabels[0].FromLTreeLabel();
            parameters.Add(new NpgsqlParameter("space", spaceGuid));
            parts.Add("\"MapId\" = @space");

            // Для каждого уровня: siblings (ltree-уровень совпадает, parent тот же)
            for (int level = 2; level <= pathLabels.Length; level++)
            {
                var parentLTree = string.Join('.', pathLabels[..(level - 1)]);
                var paramName = $"lp{level}";
                parts.Add($"(\"Path\" <@ @{paramName}::ltree AND nlevel(\"Path\") = {level})");
                parameters.Add(new NpgsqlParameter(paramName, parentLTree));
            }

            // The column is aliased to "Value" because SqlQueryRaw with a scalar element type
            // reads a column of that name.
            var sql = $"SELECT \"MapId\" AS \"Value\" FROM {qualifiedTable} WHERE {string.Join(" OR ", parts)}";

            ids = await _dbContext.Database
                .SqlQueryRaw<Guid>(sql, parameters.ToArray())
                .ToListAsync(ct);

            // When nothing matches, the context is empty and the second query is skipped.
            if (ids.Count == 0)
                return new List<T>();
        }

        // Загружаем полные сущности
        return await dbSet
            .AsNoTracking()
            .Where(h => ids.Contains(h.MapId))
            .ToListAsync(ct);
    }

    #endregion

    #region Hierarchical Tree (Nested Structure)

    /// <summary>
    /// Получить иерархический список объектов, состоящий из вложенных иерархических объектов.
    /// </summary>
    /// <param name="user">Пользователь системы.</param>
    /// <param name="treeType">Тип дерева (Product или Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Иерархический список объектов.</returns>
    public async Task<IReadOnlyCollection<MapTreeNodeDto>> GetHierarchicalTreeAsync(
        UserDto user,
        TreeType treeType,
        CancellationToken ct)
    {
        return treeType switch
        {
            TreeType.Product => await GetHierarchicalProductTreeAsync(user, ct),
            TreeType.Analytic => await GetHierarchicalAnalyticTreeAsync(user, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    private async Task<IReadOnlyCollection<MapTreeNodeDto>> GetHierarchicalProductTreeAsync(
        UserDto user,
        CancellationToken ct)
    {
        var allHierarchies = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Product, ct);
        // The unfiltered table is passed as numbering context, so numbers do not change when
        // access hides siblings.
        return BuildHierarchicalTree(hierarchies, accessRolesByMapId, allHierarchies);
    }

    private async Task<IReadOnlyCollection<MapTreeNodeDto>> GetHierarchicalAnalyticTreeAsync(
        UserDto user,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var allHierarchies = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .OrderBy(h => h.Path)
            .ToListAsync(ct);
        var dbMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var (hierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, allHierarchies, TreeType.Analytic, ct);
        var accessMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var dto = BuildHierarchicalTree(hierarchies, accessRolesByMapId, allHierarchies);
        _logger.LogTrace(
            "[DIAG] HierarchicalAnalytic: db={DbMs}ms access={AccessMs}ms map={MapMs}ms rows={Rows}",
            dbMs, accessMs, sw.ElapsedMilliseconds, hierarchies.Count);

        return dto;
    }

    /// <summary>
    /// Строит иерархическое дерево из плоского списка.
    /// </summary>
    /// <param name="hierarchies">Отфильтрованные иерархии (выводимые).</param>
    /// <param name="accessRolesByMapId">Разрешённые иерархии с правами.</param>
    /// <param name="numberingContext">Полная коллекция для вычисления ProcessNumber (опц.).</param>
    /// <returns>Список корневых узлов с их дочерними элементами.</returns>
    private static IReadOnlyCollection<MapTreeNodeDto> BuildHierarchicalTree<T>(
        IReadOnlyCollection<T> hierarchies,
        Dictionary<string, AccessRole> accessRolesByMapId,
        IReadOnlyCollection<T>? numberingContext = null)
        where T : BaseHierarchy
    {
        // Для ProcessNumber используем расширенный контекст (ancestors+siblings) если доступен
        var numberingSource = numberingContext is { Count: > 0 }
            ? hierarchies.Concat(numberingContext).DistinctBy(h => h.MapId).ToList()
            : hierarchies;
        var levelByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Level);
        var identifierByMapId = numberingSource.ToDictionary(h => h.MapId, h => h.Identifier);
        var autoIdentifierByMapId = ComputeAutoIdentifiers(numberingSource);

        // Создаем словарь для быстрого доступа по MapId
        var dtoDict = new Dictionary<Guid, MapTreeNodeDto>();

        // Создаем DTO для всех элементов
        foreach (var h in hierarchies)
        {
            // Простая проверка прав из словаря
            var accessRole = accessRolesByMapId.TryGetValue(h.MapId.ToString(), out var r) ? r : (AccessRole?)null;

            // A node with no rights entry, such as an ancestor kept only for a descendant, gets
            // all three flags false.
            var dto = new MapTreeNodeDto
            {
                MapId = h.MapId,
                Title = h.Title,
                Level = h.Level,
                Notation = h.Notation,
                Status = h.Status,
                ApproveDate = h.ApproveDate,
                ProcessNumber = ComputeProcessNumber(
                    h.Path,
                    h.Level,
                    levelByMapId,
                    identifierByMapId,
                    autoIdentifierByMapId),
                IsAllowToNavigate = accessRole.HasValue && accessRole.Value.HasFlag(AccessRole.Reader),
                IsAllowToRemove = accessRole.HasValue && accessRole.Value.HasFlag(AccessRole.FullAccess),
                IsAllowToEdit = accessRole.HasValue && accessRole.Value.HasFlag(AccessRole.Editor)
            };

            // The first pass only creates DTOs, so the second pass can find any parent whatever
            // the order of the list.
            dtoDict[h.MapId] = dto;
        }

        // Строим иерархию
        var rootNodes = new List<MapTreeNodeDto>();

        // A node whose parent is not among the output rows becomes a root. Children are appended
        // in the order of hierarchies, which the callers sort by Path.
        foreach (var h in hierarchies)
        {
            var parentId = ExtractParentId(h.Path);

            if (parentId.HasValue && dtoDict.TryGetValue(parentId.Value, out var parentDto))
            {
                // Добавляем к родителю
                parentDto.Children.Add(dtoDict[h.MapId]);
            }
            else
            {
                // Это корневой узел
                rootNodes.Add(dtoDict[h.MapId]);
            }
        }

        return rootNodes;
    }

    /// <summary>
    /// Оптимизированный DTO для дерева в стиле Map.
    /// </summary>
    public record MapTreeNodeDto
    {
        public Guid MapId { get; init; }

        public string Title { get; init; } = string.Empty;

        public byte Level { get; init; }

        public string Notation { get; init; } = string.Empty;

        public ApprovalState Status { get; init; }

        public DateTime? ApproveDate { get; init; }

        public string ProcessNumber { get; init; } = string.Empty;

        public List<MapTreeNodeDto> Children { get; init; } = new();

        public required bool IsAllowToRemove { get; init; }

        public bool IsAllowToEdit { get; init; }

        public required bool IsAllowToNavigate { get; init; }
    }

    #endregion

    #region Subtree & Ancestors (state management)

    /// <summary>
    /// Возвращает полное поддерево заданного узла (без фильтраций пагинации).
    /// </summary>
    /// <param name="user">Пользователь.</param>
    /// <param name="treeType">Тип дерева.</param>
    /// <param name="rootMapId">MapId корневого узла поддерева.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <param name="deniedCount">Счётчик скрытых узлов для вывода (опц. StrongBox).</param>
    /// <returns>Все узлы поддерева в одном массиве.</returns>
    public async Task<IReadOnlyCollection<TreeNodeDto>> GetSubtreeAsync(
        UserDto user,
        TreeType treeType,
        Guid rootMapId,
        CancellationToken ct,
        StrongBox<int>? deniedCount = null)
    {
        var favoriteMapIds = await GetFavoriteMapIdsForUserAsync(user.Id.ToString(), ct);

        return treeType switch
        {
            TreeType.Product => await GetProductSubtreeAsync(user, rootMapId, favoriteMapIds, ct, deniedCount),
            TreeType.Analytic => await GetAnalyticSubtreeAsync(user, rootMapId, favoriteMapIds, ct, deniedCount),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetProductSubtreeAsync(
        UserDto user,
        Guid rootMapId,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct,
        StrongBox<int>? deniedCount)
    {
        // When no row has this MapId, an empty collection is returned and deniedCount keeps its
        // prior value.
        var root = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .FirstOrDefaultAsync(h => h.MapId == rootMapId, ct);

        if (root is null)
            return Array.Empty<TreeNodeDto>();

        // Загружаем всё поддерево корня
        var hierarchies = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .Where(h => h.Path.IsDescendantOf(root.Path))
            .OrderBy(h => h.CreatedOn)
            .ToListAsync(ct);

        // Контекст нумерации: ancestors+siblings для авто-инкремента ProcessNumber
        var numberingContext = await LoadAncestorsWithSiblingsAsync(root.Path, _dbContext.ProductHierarchies, ct);
        numberingContext.AddRange(hierarchies);

        // Считаем ДО фильтра доступа — всего узлов (level > 1)
        var totalMaps = deniedCount != null
            ? hierarchies.Count(h => h.Level > 1)
            : 0;
        // The access filter only removes rows, so the difference assigned to deniedCount is never
        // negative. Level-1 spaces are left out of both counts. The ltree descendant test includes
        // the root, so the root row is part of the subtree.
        var (accessibleHierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, hierarchies, TreeType.Product, ct);
        hierarchies = accessibleHierarchies;

        // Заполняем счётчик ПОСЛЕ фильтра — только скрытые узлы (level > 1)
        if (deniedCount != null)
            deniedCount.Value = totalMaps - hierarchies.Count(h => h.Level > 1);

        // MapToFullTreeNodes merges the ancestors-with-siblings context with the subtree rows.
        // Siblings at every level of the root's chain are counted for numbering but are not
        // output.
        return MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, numberingContext);
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetAnalyticSubtreeAsync(
        UserDto user,
        Guid rootMapId,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct,
        StrongBox<int>? deniedCount)
    {
        var sw = Stopwatch.StartNew();

        var root = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .FirstOrDefaultAsync(h => h.MapId == rootMapId, ct);

        if (root is null)
            return Array.Empty<TreeNodeDto>();

        var dbRootMs = sw.ElapsedMilliseconds;

        // Загружаем всё поддерево корня
        sw.Restart();
        var hierarchies = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .Where(h => h.Path.IsDescendantOf(root.Path))
            .OrderBy(h => h.CreatedOn)
            .ToListAsync(ct);

        // Контекст нумерации: ancestors+siblings для авто-инкремента ProcessNumber
        var numberingContext = await LoadAncestorsWithSiblingsAsync(root.Path, _dbContext.AnalyticHierarchies, ct);
        numberingContext.AddRange(hierarchies);

        // Считаем ДО фильтра доступа — всего узлов (level > 1)
        var totalMaps = deniedCount != null ? hierarchies.Count(h => h.Level > 1) : 0;
        var dbDescMs = sw.ElapsedMilliseconds;
        sw.Restart();
        var (accessibleHierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, hierarchies, TreeType.Analytic, ct);
        hierarchies = accessibleHierarchies;

        // Заполняем счётчик ПОСЛЕ фильтра — только скрытые узлы (level > 1)
        if (deniedCount != null)
            deniedCount.Value = totalMaps - hierarchies.Count(h => h.Level > 1);

        var accessMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var dto = MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, numberingContext);
        _logger.LogTrace(
            "[DIAG] SubtreeAnalytic: dbRoot={DbRootMs}ms dbDesc={DbDescMs}ms access={AccessMs}ms map={MapMs}ms rows={Rows}",
            dbRootMs, dbDescMs, accessMs, sw.ElapsedMilliseconds, hierarchies.Count);
        return dto;
    }

    /// <summary>
    /// Возвращает всех предков заданного узла (без самого узла).
    /// </summary>
    /// <param name="user">Пользователь.</param>
    /// <param name="treeType">Тип дерева.</param>
    /// <param name="mapId">MapId целевого узла.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Цепочка предков.</returns>
    public async Task<IReadOnlyCollection<TreeNodeDto>> GetAncestorsAsync(
        UserDto user,
        TreeType treeType,
        Guid mapId,
        CancellationToken ct)
    {
        var favoriteMapIds = await GetFavoriteMapIdsForUserAsync(user.Id.ToString(), ct);

        return treeType switch
        {
            TreeType.Product => await GetProductAncestorsAsync(user, mapId, favoriteMapIds, ct),
            TreeType.Analytic => await GetAnalyticAncestorsAsync(user, mapId, favoriteMapIds, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(treeType))
        };
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetProductAncestorsAsync(
        UserDto user,
        Guid mapId,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct)
    {
        var node = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .FirstOrDefaultAsync(h => h.MapId == mapId, ct);

        if (node is null)
            return Array.Empty<TreeNodeDto>();

        // Path labels run from the space down to the node. Removing the node's own id leaves the
        // ancestors, and for a space nothing is left.
        var ancestorIds = node.Path.SplitIntoGuid()
            .Where(id => id != mapId)
            .ToList();

        if (ancestorIds.IsEmpty())
            return Array.Empty<TreeNodeDto>();

        var hierarchies = await _dbContext.ProductHierarchies
            .AsNoTracking()
            .Where(h => ancestorIds.Contains(h.MapId))
            .OrderBy(h => h.Path)
            .ToListAsync(ct);

        // The target node is not in this list. An ancestor survives the access filter only if it
        // or another listed ancestor below it is accessible.
        var (accessibleHierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, hierarchies, TreeType.Product, ct);
        hierarchies = accessibleHierarchies;

        // Ancestors and their siblings form the numbering context, so auto identifiers match the
        // full tree.
        var numberingContext = await LoadAncestorsWithSiblingsAsync(node.Path, _dbContext.ProductHierarchies, ct);
        return MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, numberingContext);
    }

    private async Task<IReadOnlyCollection<TreeNodeDto>> GetAnalyticAncestorsAsync(
        UserDto user,
        Guid mapId,
        HashSet<Guid> favoriteMapIds,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        var node = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .FirstOrDefaultAsync(h => h.MapId == mapId, ct);

        if (node is null)
            return Array.Empty<TreeNodeDto>();

        var dbNodeMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var ancestorIds = node.Path.SplitIntoGuid()
            .Where(id => id != mapId)
            .ToList();

        if (ancestorIds.IsEmpty())
            return Array.Empty<TreeNodeDto>();

        var hierarchies = await _dbContext.AnalyticHierarchies
            .AsNoTracking()
            .Where(h => ancestorIds.Contains(h.MapId))
            .OrderBy(h => h.Path)
            .ToListAsync(ct);

        var dbAncMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var (accessibleHierarchies, accessRolesByMapId) =
            await GetAvailableHierarchiesAndModifiers(user, hierarchies, TreeType.Analytic, ct);
        hierarchies = accessibleHierarchies;

        var accessMs = sw.ElapsedMilliseconds;

        sw.Restart();
        var numberingContext = await LoadAncestorsWithSiblingsAsync(node.Path, _dbContext.AnalyticHierarchies, ct);
        var dto = MapToFullTreeNodes(hierarchies, favoriteMapIds, accessRolesByMapId, numberingContext);
        _logger.LogTrace(
            "[DIAG] AncestorsAnalytic: dbNode={DbNodeMs}ms dbAnc={DbAncMs}ms access={AccessMs}ms map={MapMs}ms rows={Rows}",
            dbNodeMs, dbAncMs, accessMs, sw.ElapsedMilliseconds, hierarchies.Count);

        return dto;
    }

    #endregion
    #region Common Helpers Services

    /// <summary>
    /// Вычисляет авто-инкремент идентификатора для узлов без identifier.
    /// Ключ — MapId.
    /// Сортировка по CreatedOn (по возрастанию). Max из существующих identifier'ов как стартовая база.
    /// </summary>
    /// <param name="hierarchies">Все иерархии (включая контекст ancestors+siblings).</param>
    /// <returns>Словарь MapId → auto identifier (только для узлов без identifier).</returns>
    public static Dictionary<Guid, string> ComputeAutoIdentifiers<T>(IReadOnlyCollection<T> hierarchies)
        where T : BaseHierarchy
    {
        return ComputeAutoIdentifiersInternal(
            hierarchies,
            h => h.Path,
            h => h.Identifier,
            h => h.CreatedOn,
            h => h.MapId);
    }

    /// <summary>
    /// Вычисляет авто-инкремент идентификатора для узлов без identifier.
    /// Ключ — MapId.
    /// Сортировка по CreatedOn (по возрастанию). Max из существующих identifier'ов как стартовая база.
    /// </summary>
    /// <param name="hierarchies">Иерархии из контекста сохранения картографии.</param>
    /// <returns>Словарь MapId → auto identifier.</returns>
    public static Dictionary<Guid, string> ComputeAutoIdentifiers(IReadOnlyCollection<HierarchyInfo> hierarchies)
    {
        return ComputeAutoIdentifiersInternal(
            hierarchies,
            h => h.Path,
            h => h.Identifier,
            h => h.CreatedOn,
            h => h.MapId);
    }

    /// <summary>
    /// Внутренний метод: вычисляет авто-инкремент для узлов без identifier.
    /// Группирует по родителю, находит max числовой identifier, выдаёт max+1 в порядке создания.
    /// </summary>
    private static Dictionary<Guid, string> ComputeAutoIdentifiersInternal<T>(
        IReadOnlyCollection<T> hierarchies,
        Func<T, LTree> getPath,
        Func<T, string> getIdentifier,
        Func<T, DateTime> getCreatedOn,
        Func<T, Guid> getMapId)
    {
        // Only nodes with an empty identifier get an entry. Nodes that have an identifier, numeric
        // or not, are absent.
        var result = new Dictionary<Guid, string>();
        var byParent = hierarchies
            .GroupBy(h => ExtractParentId(getPath(h)))  // GroupBy: null-key = root, Guid-key = children per parent
            .ToList();

        // Each parent's children are numbered separately, and nodes with no parent form a single
        // group. Example: siblings "1", "3" and "A" plus two without an identifier give those two
        // "4" and "5", earliest CreatedOn first. "A", and values outside the int range, fail
        // int.TryParse and are ignored. The base starts at 0, so negative identifiers never lower
        // it and a group without numeric identifiers starts at "1".
        foreach (var parentGroup in byParent)
        {
            // 1) Найти max числовой identifier среди существующих
            var maxNumeric = 0;
            foreach (var h in parentGroup)
            {
                var id = getIdentifier(h);
                if (!string.IsNullOrEmpty(id) && int.TryParse(id, out var num))
                    maxNumeric = Math.Max(maxNumeric, num);
            }

            // 2) Узлы без identifier — по CreatedOn (по возрастанию)
            var withoutIdentifier = parentGroup
                .Where(h => string.IsNullOrEmpty(getIdentifier(h)))
                .OrderBy(h => getCreatedOn(h))
                .ToList();

            // The result depends on the whole sibling set passed in. Leaving out a sibling with a
            // higher identifier or an earlier CreatedOn shifts every auto number after it, which
            // is why callers merge in a numbering context.
            foreach (var h in withoutIdentifier)
            {
                maxNumeric++;
                result[getMapId(h)] = maxNumeric.ToString();
            }
        }

        return result;
    }

    /// <summary>
    /// Вычисляет номер процесса из LTree пути.
    /// Комбинирует identifier узлов между space (level=1) и целевым узлом.
    /// Для узлов без явного identifier вычисляется авто-инкремент через dictionaries.
    /// </summary>
    public static string ComputeProcessNumber(
        Microsoft.EntityFrameworkCore.LTree path,
        byte level,
        Dictionary<Guid, byte> levelByMapId,
        Dictionary<Guid, string> identifierByMapId,
        Dictionary<Guid, string> autoIdentifierByMapId)
    {
        // Space — номер не показываем (пустая строка)
        if (level == 1)
            return string.Empty;

        // Only level 1 is checked against the level parameter. The path depth is not compared with
        // it, so callers must pass the node's own stored level.
        var pathString = path.ToString();
        if (string.IsNullOrEmpty(pathString))
            return string.Empty;

        var labels = pathString.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length == 0)
            return string.Empty;

        // 1-й label = space. Если не level=1 или нет в словаре — не валидно
        var spaceLabel = labels[0];
        var spaceId = spaceLabel.FromLTreeLabel();
        // The space must be present in levelByMapId with level 1; otherwise the whole number is
        // empty even if every other label would resolve.
        if (!levelByMapId.TryGetValue(spaceId, out var spaceLevel) || spaceLevel != 1)
            return string.Empty;

        // Собираем identifier'ы с позиции 1 (после space) до нашего узла
        var result = new List<string>();
        // The target node is the last label, so its own identifier ends the number. Example: path
        // space.A.B.C, where A has identifier "2", B has none but auto "4", and C is in neither
        // dictionary, gives "2.4". The loop stops at the first unresolved label and keeps what it
        // has collected.
        for (int i = 1; i < labels.Length; i++)
        {
            var itemId = labels[i].FromLTreeLabel();

            // An explicit identifier wins over an auto one, and an empty string counts as missing.
            if (identifierByMapId.TryGetValue(itemId, out var itemIdentifier) &&
                !string.IsNullOrEmpty(itemIdentifier))
            {
                result.Add(itemIdentifier);
            }
            else if (autoIdentifierByMapId.TryGetValue(itemId, out var autoId))
            {
                result.Add(autoId);
            }
            else
            {
                break; // Цепочка прервана
            }
        }

        return result.Count > 0 ? string.Join(".", result) : string.Empty;
    }

    /// <summary>
    /// Извлекает ID родительского узла из Path.
    /// </summary>
    private static Guid? ExtractParentId(Microsoft.EntityFrameworkCore.LTree path) =>
        path.GetParentLabel();

    /// <summary>
    /// Фильтр запросов дерева (серверная фильтрация).
    /// </summary>
    public record TreeQueryParams
    {
        /// <summary>
        /// Фильтр по статусу.
        /// </summary>
        public ApprovalState? Status { get; init; }

        /// <summary>
        /// ID родителей для фильтрации прямых детей.
        /// </summary>
        public List<Guid>? ParentIds { get; init; }

        /// <summary>
        /// Полная ветвь. Если false - только прямые дети ParentIds.
        /// </summary>
        public bool FullBranch { get; init; }

        /// <summary>
        /// Поиск по тексту.
        /// </summary>
        public string? Search { get; init; }

        /// <summary>
        /// Подгружать объекты-родители даже если они не прошли фильтр.
        /// Для динамической подгрузки без искажения результатов.
        /// </summary>
        public bool WithParents { get; init; }
    }

    [Obsolete("Используйте GetSimpleTreeAsync с SimpleTreeNodeDto")]
    public async Task<IReadOnlyCollection<TreeNodeSimpleViewModel>> GetTreeNodesSimpleAsync(
        UserDto user,
        TreeType treeType,
        CancellationToken ct)
    {
        // Version and ParentVersion are constants, and IsAllowToRead carries the Read-based
        // navigate flag.
        IReadOnlyCollection<TreeQueryService.SimpleTreeNodeDto> nodes = await GetSimpleTreeAsync(treeType, user, ct);

        return nodes.Select(n => new TreeNodeSimpleViewModel
        {
            Id = n.Id,
            ParentId = n.ParentId,
            Text = n.Title,
            Number = n.ProcessNumber,
            Status = n.Status,
            ApproveDate = n.ApproveDate,
            Version = 0,
            ParentVersion = null,
            IsAllowToEdit = n.IsAllowToEdit,
            IsAllowToRead = n.IsAllowToNavigate
        }).ToList();
    }

    /// <summary>
    /// Получить доступные к просмотру объекты иерархии и вычисленные для них права.
    /// Объект выводится, если доступен он сам или любой из его потомков (путь доступного объекта
    /// начинается с пути данного объекта).
    /// </summary>
    /// <returns>Доступные иерархии и словарь прав по MapId.</returns>
    private async Task<(List<T> AvailableHierarchies, Dictionary<string, AccessRole> AccessRolesByMapId)>
        GetAvailableHierarchiesAndModifiers<T>(
            UserDto user,
            List<T> hierarchies,
            TreeType treeType,
            CancellationToken cancellationToken)
        where T : BaseHierarchy
    {
        // Быстрый выход когда коллекция пуста
        if (hierarchies.IsEmpty())
            return (hierarchies, new Dictionary<string, AccessRole>());

        // Словарь соответствия MapId и его пути
        var idsWithPaths = hierarchies.DistinctBy(p => p.MapId).ToDictionary(k => k.MapId.ToString(), p => p.Path);

        // DistinctBy prevents ToDictionary from throwing on a repeated MapId, and an empty input
        // has already returned the same list without calling the service. Only string ids are
        // sent. The returned dictionary is also the rights map, and ids missing from it count as
        // inaccessible.
        var availableHierarchies =
            await _accessEvaluationService.GetOperationsOnHierarchicalResources(user, idsWithPaths.Keys, treeType, cancellationToken);

        // Фильтруем пути, оставив только доступные к выводу
        var availablePaths = idsWithPaths
                                .Where(p =>
                                    availableHierarchies.ContainsKey(p.Key))
                                .Select(p => p.Value.ToString())
                                .OrderBy(p => p.Length)
                                .ToArray();

        // Получаем объекты для вывода (которые разрешены пользователю)
        var availableHierarchiesByUserRoles =
                                    hierarchies
                                        .Where(p => availablePaths.Any(x => x.StartsWith(p.Path.ToString())))
                                        .ToList();
        // A node is kept when the path string of any accessible node starts with its own path
        // string. For example, an accessible s.a.b keeps s, s.a and s.a.b. The input order is
        // preserved.
        return (availableHierarchiesByUserRoles, availableHierarchies);
    }

    #endregion
}
