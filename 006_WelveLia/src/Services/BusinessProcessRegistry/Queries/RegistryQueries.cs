/*
 * Reads registry data about business process maps through no-tracking queries on the database
 * context and returns small DTO lists or dictionaries keyed by map id, branch id or element scope.
 * The tree type decides whether hierarchy rows come from the analytic or the product hierarchy
 * set, through one shared helper. The product glossary and the map template bindings both use a
 * helper that finds each map's highest published version and keeps only that version's property
 * template snapshots. Every public method except the analytic glossary path returns an empty
 * result without querying when its input collection is empty. Coarse set filters run in SQL, while
 * exact key or version matching runs in memory after the rows are loaded.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Queries;

/// <summary>
/// Запросы данных реестра бизнес-процессов к таблицам Map-проекций: иерархии карт,
/// ссылки на дочерние карты, глоссарий шаблонов, опубликованные версии и привязки шаблонов к элементам.
/// </summary>
internal sealed class RegistryQueries : IRegistryQueries
{
    // Системные шаблоны, которые не должны попадать в глоссарий в top-level формате
    private static readonly string[] ExcludedSystemTemplateNames =
    [
        "system_probability",
        "system_process_time"
    ];

    /// <summary>
    /// The only state the methods share, and every query on it uses AsNoTracking, so the entities
    /// and DTOs it returns are not tracked by the context.
    /// </summary>
    private readonly PSDatabaseContext _db;

    public RegistryQueries(PSDatabaseContext db)
    {
        _db = db;
    }

    /// <summary>
    /// For the analytic tree, mapIds is ignored and the whole catalog is filtered; the map ids only
    /// matter for the product tree. The name exclusion is an exact, case-sensitive match against
    /// the array.
    /// </summary>
    public async Task<IReadOnlyList<RegistryTemplateInfo>> LoadPropertyTemplatesForRegistryAsync(
        IReadOnlyCollection<Guid> mapIds,
        TreeType treeType,
        CancellationToken ct)
    {
        // Для product-дерева без карт шаблонов в отчёте нет.
        if (treeType == TreeType.Product && mapIds.Count == 0)
        {
            return [];
        }

        // product - шаблоны из последних опубликованных версий карт,
        // analytic - видимые и default-шаблоны каталога.
        List<RegistryTemplateInfo> boundTemplates = treeType == TreeType.Product
            ? await LoadProductTemplatesAsync(mapIds, ct)
            : await LoadAnalyticTemplatesAsync(ct);

        // Системные шаблоны (вероятность, время обработки) не выводятся в глоссарий.
        return boundTemplates.Where(t => !ExcludedSystemTemplateNames.Contains(t.Name)).ToList();
    }

    /// <summary>
    /// Глоссарий analytic-дерева: шаблоны каталога, которые видимы или являются default-свойствами.
    /// </summary>
    private async Task<List<RegistryTemplateInfo>> LoadAnalyticTemplatesAsync(CancellationToken ct) =>
        await _db.PropertyTemplates
            .AsNoTracking()
            .Where(pt => pt.Visible || pt.DefaultProperty)
            .Select(pt => new RegistryTemplateInfo
            {
                Id = pt.Id,
                Name = pt.Name,
                DisplayName = pt.DisplayName,
                TypeId = pt.TypeId,
                IsCascade = pt.DataSetPropertyTemplate != null && pt.DataSetPropertyTemplate.IsCascade,
                IsInheritance = pt.IsInheritance,
                IsSystem = pt.IsSystem,
                ShowIsAdditionalInfo = pt.OrgStructureTemplate != null && pt.OrgStructureTemplate.ShowIsAdditionalInfo
            })
            .ToListAsync(ct);

    /// <summary>
    /// Глоссарий product-дерева: шаблоны свойств из последних опубликованных версий карт
    /// (системные или видимые, без повторов по id шаблона).
    /// </summary>
    private async Task<List<RegistryTemplateInfo>> LoadProductTemplatesAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct)
    {
        // The snapshots come only from each map's highest published version; maps with no
        // published version add nothing.
        List<PropertyTemplateSnapshot> snapshots = await LoadLatestPublishedSnapshotsAsync(mapIds.ToHashSet(), ct);

        // The visibility filter runs before DistinctBy, so a template that is hidden in one map
        // but visible in another still appears, taken from a visible snapshot. DistinctBy keeps
        // the first snapshot met for each template id, so a template bound in several maps is
        // listed once.
        return snapshots
            .Where(s => s.IsSystem || s.Visible)
            .DistinctBy(s => s.PropertyTemplateId)
            .Select(s => new RegistryTemplateInfo
            {
                Id = s.PropertyTemplateId,
                Name = s.Name,
                DisplayName = s.DisplayName,
                TypeId = s.TypeId,
                IsCascade = s.DataSetPropertyTemplate?.IsCascade ?? false,
                IsInheritance = s.IsInheritance,
                IsSystem = s.IsSystem,
                ShowIsAdditionalInfo = s.OrgStructureTemplate?.ShowIsAdditionalInfo ?? false
            })
            .ToList();
    }

    /// <summary>
    /// Дочерние карты (карты элементов с линком на другую карту).
    /// Подгружают одним запросом только необходимые колонки обоих проекций.
    /// </summary>
    public async Task<IReadOnlyList<RegistryProcessLinkInfo>> LoadProcessLinksAsync(
        IReadOnlyCollection<Guid> referencedMapIds,
        TreeType treeType,
        CancellationToken ct)
    {
        // Returning early skips both the edge query and the tree-type check, so an unsupported
        // tree type does not throw here when the input is empty.
        if (referencedMapIds.Count == 0)
        {
            return [];
        }

        // Удалённые ссылки отфильтровываются явно.
        HashSet<Guid> ids = referencedMapIds.ToHashSet();
        // Only edges that point at a requested map and are not marked deleted take part in the
        // join.
        IQueryable<MapReferenceEdge> edges = _db.MapReferenceEdges
            .AsNoTracking()
            .Where(e => !e.IsDeleted && ids.Contains(e.ReferencedMapId));

        // Throws ArgumentOutOfRangeException for a tree type other than Analytic or Product before
        // any query runs.
        IQueryable<BaseHierarchy> owners = HierarchiesQuery(treeType);

        // The inner join drops edges whose parent map has no hierarchy row in the chosen tree.
        // Each remaining edge becomes one link, so a map referenced from several parents gives
        // several entries.
        List<RegistryProcessLinkInfo> links = await edges
            .Join(
                owners,
                e => e.ParentMapId,
                h => h.MapId,
                (e, h) => new RegistryProcessLinkInfo
                {
                    ReferencedMapId = e.ReferencedMapId,
                    ParentMapId = e.ParentMapId,
                    Title = h.Title,
                    Identifier = h.Identifier
                })
            .ToListAsync(ct);

        return links;
    }

    /// <summary>
    /// Шаблоны, привязанные к шаблонам узлов, сгруппированные по ключу элемента отчёта -
    /// {Level, Notation, ElementType}. В ответ попадают только запрошенные ключи.
    /// </summary>
    public async Task<Dictionary<RegistryElementScope, HashSet<int>>> LoadBoundTemplatesByElementAsync(
        IReadOnlyCollection<RegistryElementScope> scopes,
        CancellationToken ct)
    {
        if (scopes.Count == 0)
        {
            return new Dictionary<RegistryElementScope, HashSet<int>>();
        }

        // Duplicate scopes collapse here, and the same set later decides which groups are kept.
        HashSet<RegistryElementScope> requested = scopes.ToHashSet();

        // Предварительное сужение в SQL по каждой составляющей ключа отдельно;
        // точное совпадение ключа проверяется после материализации.
        HashSet<int> levelNumbers = requested.Select(scope => scope.Level).ToHashSet();
        // Splitting the key lets SQL narrow the rows, but it also lets mixed combinations through.
        // For example, requesting (1, "bpmn", "Task") and (2, "epc", "Event") also lets (1, "epc",
        // "Event") pass the SQL filter; the group check after loading removes it.
        HashSet<string> notations = requested.Select(scope => scope.Notation).ToHashSet();
        HashSet<string> elementTypes = requested.Select(scope => scope.ElementType).ToHashSet();

        // The SQL filter compares the lowercased notation name with the requested notations, so
        // requested notations match only in lowercase form. The group key after loading is built
        // from the notation name as stored.
        Dictionary<RegistryElementScope, HashSet<int>> pairs = (await _db.NodeTemplates
                .AsNoTracking()
                .Where(nt => nt.Level != null
                    && levelNumbers.Contains(nt.Level.LevelNumber)
                    && nt.NotationElement != null
                    && notations.Contains(nt.NotationElement.Notation.Name.ToLower())
                    && elementTypes.Contains(nt.NotationElement.Name))
                .Select(nt => new
                {
                    Level = nt.Level!.LevelNumber,
                    Notation = nt.NotationElement!.Notation.Name,
                    ElementType = nt.NotationElement.Name,
                    TemplateIds = nt.PropertyTemplates.Select(pt => pt.Id).ToList()
                })
                .ToListAsync(ct))
            .GroupBy(row => new RegistryElementScope(row.Level, row.Notation, row.ElementType))
            .Where(group => requested.Contains(group.Key))
            .ToDictionary(group => group.Key, group => group.SelectMany(row => row.TemplateIds).ToHashSet());

        // Several node templates with the same level, notation and element type merge into one set
        // of template ids. Requested scopes with no matching node template are absent from the
        // dictionary rather than mapped to an empty set.
        return pairs;
    }

    /// <summary>
    /// Last-published snapshots строк <see cref="PropertyTemplateSnapshot"/> последних published-версий
    /// переданных карт - общая основа DTO-подгрузки шаблонов отчёта и сбора привязок шаблонов к элементам.
    /// </summary>
    private async Task<List<PropertyTemplateSnapshot>> LoadLatestPublishedSnapshotsAsync(
        HashSet<Guid> mapIds,
        CancellationToken ct)
    {
        // GroupBy + MAX вычисляется на стороне БД.
        Dictionary<Guid, int> latestVersionByMapId = await _db.PublishedVersions
            .AsNoTracking()
            .Where(pv => mapIds.Contains(pv.MapId) && pv.PublishedAt != null)
            .GroupBy(pv => pv.MapId)
            .Select(g => new
            {
                MapId = g.Key,
                Version = g.Max(pv => pv.PublishedVersionNumber)
            })
            .ToDictionaryAsync(x => x.MapId, x => x.Version, ct);

        // None of the requested maps has a published version, so the snapshot table is not
        // queried.
        if (latestVersionByMapId.Count == 0)
        {
            return [];
        }

        // Only maps that have a published version are used to filter the snapshot table.
        HashSet<Guid> mapIdsWithVersions = latestVersionByMapId.Keys.ToHashSet();
        // This loads snapshots of every version of those maps. The version check happens in memory
        // below, because each map has its own latest number.
        List<PropertyTemplateSnapshot> snapshots = await _db.PropertyTemplateSnapshots
            .AsNoTracking()
            .Where(s => mapIdsWithVersions.Contains(s.MapId))
            .ToListAsync(ct);

        // Example: map A has published versions 1, 2 and 3 and map B has 1, so only A's version-3
        // snapshots and B's version-1 snapshots are kept.
        return snapshots
            .Where(s => latestVersionByMapId.TryGetValue(s.MapId, out int latestVersion)
                && s.PublishedVersionNumber == latestVersion)
            .ToList();
    }

    public async Task<IReadOnlyList<RegistryHierarchyInfo>> LoadHierarchiesByMapIdsAsync(
        IReadOnlyCollection<Guid> mapIds,
        TreeType treeType,
        CancellationToken ct)
    {
        // An empty input skips the tree-type check, as in LoadProcessLinksAsync.
        if (mapIds.Count == 0)
        {
            return [];
        }

        HashSet<Guid> ids = mapIds.ToHashSet();
        IQueryable<BaseHierarchy> owners = HierarchiesQuery(treeType);

        // Maps with no row in the chosen hierarchy set are missing from the result. No
        // deduplication is done beyond what the hierarchy table guarantees.
        List<RegistryHierarchyInfo> hierarchies = await owners
            .Where(h => ids.Contains(h.MapId))
            .Select(h => new RegistryHierarchyInfo
            {
                MapId = h.MapId,
                Path = h.Path
            })
            .ToListAsync(ct);

        return hierarchies;
    }

    public async Task<Dictionary<Guid, int>> LoadLatestPublishedVersionsAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct)
    {
        if (mapIds.Count == 0)
        {
            return new Dictionary<Guid, int>();
        }

        // Same grouping as the helper used for the glossary: only rows with PublishedAt set count,
        // and the highest PublishedVersionNumber per map wins.
        HashSet<Guid> ids = mapIds.ToHashSet();

        // Maps with no published PublishedVersions rows are missing from the result rather than
        // mapped to zero.
        return await _db.PublishedVersions
            .AsNoTracking()
            .Where(pv => ids.Contains(pv.MapId) && pv.PublishedAt != null)
            .GroupBy(pv => pv.MapId)
            .Select(g => new
            {
                MapId = g.Key,
                Version = g.Max(pv => pv.PublishedVersionNumber)
            })
            .ToDictionaryAsync(x => x.MapId, x => x.Version, ct);
    }

    /// <summary>
    /// Привязки «карта -> шаблоны свойств» из последних published-версий заданных карт.
    /// Ключ внешнего словаря - MapId, во внутреннем - NotationElementName -> id шаблонов.
    /// <c>IsInheritance</c> здесь не фильтруется.
    /// </summary>
    public async Task<Dictionary<Guid, Dictionary<string, HashSet<int>>>> LoadPublishedTemplateBindingsAsync(
        IReadOnlyCollection<Guid> mapIds,
        CancellationToken ct)
    {
        if (mapIds.Count == 0)
        {
            return new Dictionary<Guid, Dictionary<string, HashSet<int>>>();
        }

        // Maps without a published version are left out of the outer dictionary.
        List<PropertyTemplateSnapshot> snapshots = await LoadLatestPublishedSnapshotsAsync(mapIds.ToHashSet(), ct);

        // Inside each map, snapshots are grouped by notation element name. A template bound
        // several times to the same element appears once, because the ids are collected into a
        // set.
        Dictionary<Guid, Dictionary<string, HashSet<int>>> result = snapshots
            .GroupBy(snapshot => snapshot.MapId)
            .ToDictionary(
                mapGroup => mapGroup.Key,
                mapGroup => mapGroup
                    .GroupBy(snapshot => snapshot.NotationElementName)
                    .ToDictionary(
                        elementGroup => elementGroup.Key,
                        elementGroup => elementGroup
                            .Select(snapshot => snapshot.PropertyTemplateId)
                            .ToHashSet()));

        return result;
    }

    public async Task<Dictionary<Guid, int>> LoadVersionNumbersBySourceBranchAsync(
        IReadOnlyCollection<Guid> branchIds,
        CancellationToken ct)
    {
        if (branchIds.Count == 0)
        {
            return new Dictionary<Guid, int>();
        }

        HashSet<Guid> ids = branchIds.ToHashSet();

        // The published-at flag is not checked here. ToDictionaryAsync throws if two rows share a
        // SourceBranchId, so each branch is expected to have at most one row.
        Dictionary<Guid, int> versionByBranchId = await _db.PublishedVersions
            .AsNoTracking()
            .Where(pv => ids.Contains(pv.SourceBranchId))
            .ToDictionaryAsync(pv => pv.SourceBranchId, pv => pv.PublishedVersionNumber, ct);

        return versionByBranchId;
    }

    /// <summary>
    /// Шаблоны свойств с включённым наследованием в заданных версиях карт.
    /// Ключ внешнего словаря - MapId, во внутреннем - id шаблонов с включённым наследованием.
    /// </summary>
    public async Task<Dictionary<Guid, HashSet<int>>> LoadVersionInheritanceTemplateIdsAsync(
        IReadOnlyDictionary<Guid, int> versionByMapId,
        CancellationToken ct)
    {
        if (versionByMapId.Count == 0)
        {
            return new Dictionary<Guid, HashSet<int>>();
        }

        // The versions come from the caller and need not be the latest or published ones; each map
        // is checked only against its own given number.
        HashSet<Guid> mapIds = versionByMapId.Keys.ToHashSet();

        // Фильтр по IsInheritance выполняется в SQL, сравнение версии - после материализации.
        var inheritanceSnapshots = await _db.PropertyTemplateSnapshots
            .AsNoTracking()
            .Where(snapshot => mapIds.Contains(snapshot.MapId) && snapshot.IsInheritance)
            .Select(snapshot => new
            {
                snapshot.MapId,
                snapshot.PublishedVersionNumber,
                snapshot.PropertyTemplateId
            })
            .ToListAsync(ct);

        // The indexer cannot miss, because the SQL filter only returned maps that are keys of
        // versionByMapId. Example: with {A: 3}, snapshots (A, v2, t5) and (A, v3, t7) leave only
        // (A, v3, t7).
        var matchingSnapshots = inheritanceSnapshots
            .Where(snapshot => versionByMapId[snapshot.MapId] == snapshot.PublishedVersionNumber)
            .ToList();

        // Maps without an inheritance snapshot at the requested version are absent from the
        // result, not mapped to an empty set.
        Dictionary<Guid, HashSet<int>> result = matchingSnapshots
            .GroupBy(snapshot => snapshot.MapId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(snapshot => snapshot.PropertyTemplateId)
                    .ToHashSet());

        return result;
    }

    /// <summary>
    /// Both hierarchy sets are used as BaseHierarchy, so the callers can join or filter on MapId,
    /// Title, Identifier and Path without knowing which tree they query.
    /// </summary>
    private IQueryable<BaseHierarchy> HierarchiesQuery(TreeType treeType)
    {
        return treeType switch
        {
            TreeType.Analytic =>
                _db.AnalyticHierarchies.AsNoTracking(),

            TreeType.Product =>
                _db.ProductHierarchies.AsNoTracking(),

            _ => throw new ArgumentOutOfRangeException(nameof(treeType), treeType, "Unsupported TreeType")
        };
    }
}
