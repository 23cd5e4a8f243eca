/*
 * Keeps the per-map rows of the analytic and product hierarchy tables, which hold PostgreSQL ltree
 * paths, in step with Maps, approval processes and map level relations. The Sync methods copy a
 * map's title, identifier, level, notation or approval state onto every hierarchy row with that
 * MapId through set-based ExecuteUpdateAsync statements that bypass the change tracker.
 * ReevaluateMapLevelLinksAsync is the larger flow: it creates missing tree rows through
 * EnsurePathExistsAsync, derives a visibility level from the preferred active parent relation,
 * rewrites the map's relations, and, with link readiness on and no '-1' analytic row, walks
 * reference data to refresh parents, neighbours and link storage. The raw-SQL helpers read schema
 * and table names from the EF model and rewrite whole subtrees by ltree prefix in one statement.
 * Tree-wide serialization uses transaction-scoped advisory locks, one key per tree.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Allocation;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Allocation;
using WelveLia.Shared.Enums;
using MapEntity = WelveLia.Domain.ProcessModeling.Entities.Map.Map;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class TreeMaterializerService : ITreeMaterializerService
{
    /// <summary>
    /// Shared by every method; raw SQL, bulk updates and tracked inserts all go through this
    /// context, so they run inside whatever transaction is open on it.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly ILogger<TreeMaterializerService> _logger;
    /// <summary>
    /// Optional; when it is null, ReevaluateMapLevelLinksAsync skips the allocation sync for the
    /// map's own row.
    /// </summary>
    private readonly IMapRelatedAllocationSyncService? _allocationSync;
    /// <summary>
    /// Advisory lock key for the analytic tree; AcquireTreeLockAsync uses it for every TPath other
    /// than ProductHierarchy, which gets its own key.
    /// </summary>
    private const long TreeLockKey = 1953654117;

    /// <summary>
    /// The allocation sync dependency defaults to null, so the service can be constructed without
    /// it.
    /// </summary>
    public TreeMaterializerService(
        PSDatabaseContext db,
        ILogger<TreeMaterializerService> logger,
        IMapRelatedAllocationSyncService? allocationSync = null)
    {
        _db = db;
        _logger = logger;
        _allocationSync = allocationSync;
    }

    /// <summary>
    /// Loads map + approval metadata for the id batch. Buffered query (not streaming reader) so callers can
    /// run sibling SQL after this returns without "a second operation started on this context".
    /// </summary>
    private async Task<Dictionary<Guid, MapMetadata>> GetMapMetadataAsync(
        IEnumerable<Guid> mapIds,
        CancellationToken ct)
    {
        // Materialized once so the ids are enumerated a single time and can be sent to the
        // database as one parameter for Contains.
        var ids = mapIds.ToList();
        // No ids means no query at all: an empty dictionary comes back.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, MapMetadata>();
        }

        // Null Title and Notation become empty strings, and a map without an approval process
        // reports Draft with no publish date; the result is keyed by MapId, and ids with no Maps
        // row are simply absent.
        return await _db.Maps
            .AsNoTracking()
            .Where(m => ids.Contains(m.Id))
            .Select(m => new MapMetadata(
                m.Id,
                m.Title ?? string.Empty,
                m.Level,
                m.Notation ?? string.Empty,
                m.CreatedOn,
                m.Identifier,
                m.ApprovalProcess != null ? m.ApprovalProcess.CurrentState : ApprovalState.Draft,
                m.ApprovalProcess != null ? m.ApprovalProcess.PublishDateTime : null,
                m.NotationVariant))
            .ToDictionaryAsync(m => m.MapId, ct);
    }

    /// <summary>
    /// Writes the new title onto every analytic and then every product hierarchy row of the map as
    /// two separate UPDATE statements; a table with no rows for the map is a no-op, and both
    /// updates land together only if a caller transaction wraps them.
    /// </summary>
    public async Task SyncMapTitleAsync(Guid mapId, string newTitle, CancellationToken ct)
    {
        await _db.AnalyticHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Title, newTitle)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);

        await _db.ProductHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Title, newTitle)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);
    }

    /// <summary>
    /// Same two-table bulk update as for the title, but for Identifier; the Maps row itself isn't
    /// touched here.
    /// </summary>
    public async Task SyncMapIdentifierAsync(Guid mapId, string identifier, CancellationToken ct)
    {
        await _db.AnalyticHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Identifier, identifier)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);

        await _db.ProductHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Identifier, identifier)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);
    }

    /// <summary>
    /// Copies the level to both hierarchy tables only; level relations are not revisited, which
    /// ReevaluateMapLevelLinksAsync handles.
    /// </summary>
    public async Task SyncMapLevelAsync(Guid mapId, byte level, CancellationToken ct)
    {
        await _db.AnalyticHierarchies
            .Where(hierarchy => hierarchy.MapId == mapId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(hierarchy => hierarchy.Level, level)
                .SetProperty(hierarchy => hierarchy.LastUpdatedAt, DateTimeOffset.UtcNow), ct);

        await _db.ProductHierarchies
            .Where(hierarchy => hierarchy.MapId == mapId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(hierarchy => hierarchy.Level, level)
                .SetProperty(hierarchy => hierarchy.LastUpdatedAt, DateTimeOffset.UtcNow), ct);
    }

    /// <summary>
    /// Runs in stages: ensure tree rows exist, sync the map's own allocation row, stop for missing
    /// or level-1 maps, recompute relation visibility, and go on to the reference-driven link work
    /// only with link readiness on and no '-1' analytic row.
    /// </summary>
    public async Task ReevaluateMapLevelLinksAsync(Guid mapId, CancellationToken ct)
    {
        // The entity types are known only at run time, so the generic EnsurePathExistsAsync is
        // found by reflection: one generic parameter, non-public instance, and the (Guid,
        // CancellationToken) signature, which picks the single-map overload over the list one.
        // Each returned Task is awaited in turn, and a method that isn't found surfaces as a
        // NullReferenceException.
        foreach (Type pathEntityForAllocSync in DistinctPathEntityTypesForAllocationResync())
        {
            await (Task)this
                .GetType()
                .GetMethod(
                    nameof(EnsurePathExistsAsync),
                    1,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    [typeof(Guid), typeof(CancellationToken)],
                    null)!
                .MakeGenericMethod(pathEntityForAllocSync)
                .Invoke(this, [mapId, ct])!;
        }

        // Read after the rows are ensured; the metadata comes from Maps and ApprovalProcesses, not
        // from the tree rows.
        Dictionary<Guid, MapMetadata> storageMetaByMap = await GetMapMetadataAsync([mapId], ct);

        // The parent id passed below is null, so this syncs the map's own row into allocation
        // storage.
        if (storageMetaByMap.TryGetValue(mapId, out MapMetadata selfRowMeta))
        {
            if (_allocationSync is not null)
            {
                await SyncLinkIntoAllocationStorageAsync(mapId, null, selfRowMeta, ct);
            }
        }

        // When TryGetValue failed, selfRowMeta is null and the property pattern fails too, so a
        // missing map returns here just like any map at level 0 or 1.
        if (selfRowMeta is not {Level: > 1})
        {
            return;
        }

        // The full entity is reloaded untracked for Identifier and Level; if it vanished since the
        // metadata read, nothing more is done.
        MapEntity? map = await _db.Maps
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == mapId, ct);
        if (map is null)
        {
            return;
        }

        // Only the first AdminConfiguration row is read; with none, link readiness is off and
        // errors stay Silent.
        AdminConfiguration? adminConfig = await _db.Configurations
            .OfType<AdminConfiguration>()
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        bool linkReadiness = adminConfig?.LinkReadiness ?? false;
        MapRelationErrorMode mapRelationErrorMode = adminConfig?.MapRelationErrorMode ?? MapRelationErrorMode.Silent;

        // Picks one active relation naming this map as child, preferring Reference-type links and
        // then the most recently updated.
        MapLevelRelation? referenceRelation = await _db.MapLevelRelations
            .Where(x => x.ChildMapIdentifier == map.Identifier && x.IsActive)
            .OrderBy(x => x.ReferenceTypeId == LinkReferenceTypes.Reference ? 0 : 1)
            .ThenByDescending(x => x.UpdatedAt)
            .FirstOrDefaultAsync(ct);

        // Starts at the map's own level and becomes parent level plus one when the preferred
        // relation's parent map exists; a parent at level 2 gives 3.
        byte desiredVisibilityLevel = map.Level;

        if (referenceRelation?.ParentMapIdentifier is not null)
        {
            MapEntity? parentMap = await _db.Maps
                .AsNoTracking()
                .FirstOrDefaultAsync(m => m.Identifier == referenceRelation.ParentMapIdentifier, ct);

            if (parentMap is not null)
            {
                desiredVisibilityLevel = (byte)(parentMap.Level + 1);
            }
        }

        // Marks active relations where the map is child or parent as Updated with the computed
        // visibility. With link readiness on, only rows whose stored levels already fit are
        // touched: for visibility 3 that means ChildMapLevel 3 and ParentMapLevel 2.
        await _db.MapLevelRelations
            .Where(x =>
                (x.ChildMapIdentifier == map.Identifier || x.ParentMapIdentifier == map.Identifier) &&
                x.IsActive &&
                (!linkReadiness || (x.ChildMapLevel == desiredVisibilityLevel && x.ParentMapLevel == desiredVisibilityLevel - 1)))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.MapVisibilityLevel, desiredVisibilityLevel)
                .SetProperty(x => x.Status, MapRelationStatuses.Updated)
                .SetProperty(x => x.Message, "evaluation complete")
                .SetProperty(x => x.UpdatedAt, DateTimeOffset.UtcNow), ct);

        // Looks for an analytic row of this map whose whole Path text is exactly '-1'.
        bool linkExists = await _db.AnalyticHierarchies
            .AnyAsync(h => (string)h.Path == "-1" && h.MapId == mapId, ct);

        // The link work below runs only when readiness is on and that row is missing; otherwise
        // control goes to the else branch, which only logs.
        if (!linkExists && linkReadiness)
        {
            _logger.LogInformation(
                "ℹ️ Apply Structural link for Map {MapId}. Path '-1' not found yet (waiting for cross-map reference creation).",
                mapId);
            try
            {
                _logger.LogInformation(
                    "Reevaluating map level links: {MapId}",
                    mapId);
                // Reference rows whose ExtendedObID is this map's id as text; each row's Json is
                // then matched against parent map ids.
                List<ReferenceData> parentRefs = await _db.ReferenceData
                    .Where(rd => rd.ExtendedObID == map.Id.ToString() && rd.IsActive && rd.Status)
                    .ToListAsync(ct);

                // Stays empty unless parent references exist, so the neighbour pass further down
                // also runs only in that case.
                List<ReferenceData> sameIdentifierReferenceNeighbors = [];
                if (parentRefs.Count > 0)
                {
                    // Other active Reference-type rows sharing this map's Identifier but pointing
                    // at a different object; their maps get their reference summaries rebuilt
                    // below.
                    sameIdentifierReferenceNeighbors = await _db.ReferenceData
                        .Where(rd =>
                            rd.IsActive &&
                            rd.Status &&
                            rd.Identifier == map.Identifier &&
                            rd.ExtendedObID != map.Id.ToString() &&
                            rd.ReferenceTypeId == LinkReferenceTypes.Reference)
                        .ToListAsync(ct);

                    foreach (ReferenceData refData in parentRefs)
                    {
                        // Compares the map Id as text with Json; a reference whose Json names no
                        // existing map is skipped.
                        Guid? parentMapId = await _db.Maps
                            .AsNoTracking()
                            .Where(m => m.Id.ToString() == refData.Json)
                            .Select(m => (Guid?)m.Id)
                            .FirstOrDefaultAsync(ct);

                        if (parentMapId is null)
                        {
                            continue;
                        }

                        // The parent needs rows in both trees before its link is synced into
                        // allocation storage with this map as the child.
                        await EnsurePathExistsAsync<AnalyticHierarchy>(parentMapId.Value, ct);
                        await EnsurePathExistsAsync<ProductHierarchy>(parentMapId.Value, ct);

                        Dictionary<Guid, MapMetadata> parentMeta =
                            await GetMapMetadataAsync([parentMapId.Value], ct);
                        if (parentMeta.TryGetValue(parentMapId.Value, out MapMetadata? parentRowMeta))
                        {
                            await SyncLinkIntoAllocationStorageAsync(
                                parentMapId.Value,
                                map.Id,
                                parentRowMeta,
                                ct);
                        }

                        // Recomputed on every pass of the loop, so the Maps summary reflects the
                        // rows present after this parent's sync.
                        await EnsurePathExistsAsync<AnalyticHierarchy>(mapId, ct);
                        // Rows with a non-empty ReferenceName, in Path order, become (name,
                        // display value) pairs, with a null display value turned into an empty
                        // string.
                        List<(string refName, string refDisplayValue)> updatedReferences = await _db.AnalyticHierarchies
                            .Where(ah => ah.MapId == map.Id && ah.ReferenceName != null && ah.ReferenceName != "")
                            .OrderBy(ah => ah.Path)
                            .Select(ah => new {ah.ReferenceName, ah.ReferenceDisplayValue})
                            .AsNoTracking()
                            .ToListAsync(ct)
                            .ContinueWith(t => t.Result
                                .Select(x => (x.ReferenceName!, x.ReferenceDisplayValue ?? ""))
                                .ToList(), ct);

                        // Both lists are joined with ', ' in the same order, so the nth name
                        // matches the nth display value; ('A','x') and ('B', null) give 'A, B' and
                        // 'x, '. With no rows the Maps columns keep their old values.
                        if (updatedReferences.Any())
                        {
                            await _db.Maps
                                .Where(m => m.Id == mapId)
                                .ExecuteUpdateAsync(setters => setters
                                    .SetProperty(m => m.ReferenceName,
                                        string.Join(", ", updatedReferences.Select(r => r.refName)))
                                    .SetProperty(m => m.ReferenceData,
                                        string.Join(", ", updatedReferences.Select(r => r.refDisplayValue)))
                                    .SetProperty(m => m.UpdatedOn, DateTime.UtcNow), ct);
                        }
                    }
                }

                if (sameIdentifierReferenceNeighbors.Count > 0)
                {
                    foreach (ReferenceData neighborRef in sameIdentifierReferenceNeighbors)
                    {
                        // Resolves the neighbour's map by matching its Id as text against
                        // ExtendedObID; unmatched rows are skipped.
                        Guid? neighborMapId = await _db.Maps
                            .AsNoTracking()
                            .Where(m => m.Id.ToString() == neighborRef.ExtendedObID)
                            .Select(m => (Guid?)m.Id)
                            .FirstOrDefaultAsync(ct);

                        if (neighborMapId is not null)
                        {
                            // Same summary rebuild as for the map itself, applied to the
                            // neighbour's analytic rows and its Maps row.
                            await EnsurePathExistsAsync<AnalyticHierarchy>(neighborMapId.Value, ct);

                            List<(string refName, string refDisplayValue)> neighborUpdatedReferences =
                                await _db.AnalyticHierarchies
                                    .Where(ah => ah.MapId == neighborMapId.Value && ah.ReferenceName != null &&
                                                 ah.ReferenceName != "")
                                    .OrderBy(ah => ah.Path)
                                    .Select(ah => new {ah.ReferenceName, ah.ReferenceDisplayValue})
                                    .AsNoTracking()
                                    .ToListAsync(ct)
                                    .ContinueWith(t => t.Result
                                        .Select(x => (x.ReferenceName!, x.ReferenceDisplayValue ?? ""))
                                        .ToList(), ct);

                            if (neighborUpdatedReferences.Any())
                            {
                                await _db.Maps
                                    .Where(m => m.Id == neighborMapId.Value)
                                    .ExecuteUpdateAsync(setters => setters
                                        .SetProperty(m => m.ReferenceName,
                                            string.Join(", ", neighborUpdatedReferences.Select(r => r.refName)))
                                        .SetProperty(m => m.ReferenceData,
                                            string.Join(", ", neighborUpdatedReferences.Select(r => r.refDisplayValue)))
                                        .SetProperty(m => m.UpdatedOn, DateTime.UtcNow), ct);
                            }
                        }
                    }
                }

                // Active Reference-type relations with this map as child; their parents get
                // analytic link rows independently of the ReferenceData pass above.
                List<MapLevelRelation> slcForRef = await _db.MapLevelRelations
                    .Where(x =>
                        x.ChildMapIdentifier == map.Identifier &&
                        x.IsActive &&
                        x.ReferenceTypeId == LinkReferenceTypes.Reference)
                    .ToListAsync(ct);

                // Null parent identifiers are dropped and duplicates collapse in the set, so each
                // parent map is resolved once.
                HashSet<string> slcParentIds = [.. slcForRef
                    .Where(x => x.ParentMapIdentifier is not null)
                    .Select(x => x.ParentMapIdentifier)];

                if (slcParentIds.Count > 0)
                {
                    List<Guid> slcParentMapIds = await _db.Maps
                        .AsNoTracking()
                        .Where(m => slcParentIds.Contains(m.Identifier))
                        .Select(m => m.Id)
                        .ToListAsync(ct);

                    if (slcParentMapIds.Count > 0)
                    {
                        // The list overload gives every parent an analytic row before their paths
                        // are read.
                        await EnsurePathExistsAsync<AnalyticHierarchy>(slcParentMapIds, ct);

                        // Every analytic row of those parents, in Path order, supplies the map id,
                        // tree path and level passed on below.
                        var slcParentInfos = await _db.AnalyticHierarchies
                            .Where(h => slcParentMapIds.Contains(h.MapId))
                            .OrderBy(h => h.Path)
                            .Select(h => new AllocationParentPathInfo((Guid)h.MapId!, h.Path, h.Level))
                            .AsNoTracking()
                            .ToListAsync(ct);

                        // One analytic link sync per parent row, each placing this map under that
                        // row's path and level.
                        foreach (AllocationParentPathInfo info in slcParentInfos)
                        {
                            await SyncLinkIntoAnalyticStorageAsync(info.MapId, map.Id, info.TreePath, info.Level,
                                ct);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the link work, cancellation included, is logged with a fixed
                // code and not rethrown; in Silent mode nothing else happens.
                _logger.LogError(ex,
                    "ReevaluateMapLevelLinksAsync error for map {MapId}. userMessage={UserMessage}, details={Details}, logCode={LogCode}",
                    mapId,
                    "Error while reevaluating links for map",
                    ex.Message,
                    "TREEMAT_REEVALUATE_LINKS");

                // In OnHold mode the map's active child relations are marked OnHold with the
                // exception message and an error log row is recorded.
                if (linkReadiness && mapRelationErrorMode == MapRelationErrorMode.OnHold)
                {
                    // Falls back to the map's own Identifier when no preferred relation was found.
                    string relationIdentifier = referenceRelation?.Identifier ?? map.Identifier;

                    // Executes straight against the database, apart from the tracked insert below.
                    await _db.MapLevelRelations
                        .Where(x =>
                            x.ChildMapIdentifier == map.Identifier &&
                            x.IsActive)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(x => x.Status, MapRelationStatuses.OnHold)
                            .SetProperty(x => x.Message, ex.Message)
                            .SetProperty(x => x.UpdatedAt, DateTimeOffset.UtcNow), ct);

                    // Version 7 GUIDs are time-ordered; RelationId and ParentMapIdentifier are
                    // null when no preferred relation was found.
                    await _db.MapRelationErrorLogs.AddAsync(new MapRelationErrorLog
                    {
                        Id = Guid.CreateVersion7(),
                        RelationId = referenceRelation?.Id,
                        RelationIdentifier = relationIdentifier,
                        ChildMapIdentifier = map.Identifier,
                        ParentMapIdentifier = referenceRelation?.ParentMapIdentifier,
                        Status = MapRelationStatuses.OnHold,
                        Message = ex.Message,
                        OccurredAt = DateTimeOffset.UtcNow,
                        CreatedAt = DateTimeOffset.UtcNow
                    }, ct);

                    // AddAsync only tracks the log row; this call writes it.
                    await _db.SaveChangesAsync(ct);
                }
            }
        }
        else
        {
            // Reached when the '-1' row already exists or when link readiness is off.
            _logger.LogInformation(
                "ReevaluateMapLevelLinksAsync: map {MapId} already has '-1' analytic row",
                mapId);
        }
    }

    /// <summary>
    /// Analytic rows always take the new status and approve date; product rows change only on
    /// Approved, so other states leave their last values in place.
    /// </summary>
    public async Task SyncApprovalStatusAsync(Guid mapId, ApprovalState status, DateTime? approveDate, CancellationToken ct)
    {
        await _db.AnalyticHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Status, status)
                .SetProperty(h => h.ApproveDate, approveDate)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);

        if (status == ApprovalState.Approved)
        {
            await _db.ProductHierarchies
                .Where(h => h.MapId == mapId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(h => h.Status, status)
                    .SetProperty(h => h.ApproveDate, approveDate)
                    .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);
        }
    }

    /// <summary>
    /// Copies four map fields to both trees in one UPDATE per table; a null notationVariant clears
    /// the stored variant.
    /// </summary>
    public async Task SyncMapMetadataAsync(
        Guid mapId,
        string title,
        byte level,
        string notation,
        string? notationVariant = null,
        CancellationToken ct = default)
    {
        await _db.AnalyticHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Title, title)
                .SetProperty(h => h.Level, level)
                .SetProperty(h => h.Notation, notation)
                .SetProperty(h => h.NotationVariant, notationVariant)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);

        await _db.ProductHierarchies
            .Where(h => h.MapId == mapId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Title, title)
                .SetProperty(h => h.Level, level)
                .SetProperty(h => h.Notation, notation)
                .SetProperty(h => h.NotationVariant, notationVariant)
                .SetProperty(h => h.LastUpdatedAt, DateTimeOffset.UtcNow), ct);
    }

    /// <summary>
    /// pg_advisory_xact_lock blocks until the key is free and holds it until the surrounding
    /// transaction ends, so it serializes writers only inside a transaction; without one it is
    /// released as soon as this statement finishes.
    /// </summary>
    private async Task AcquireTreeLockAsync<TPath>(CancellationToken ct) where TPath : BaseHierarchy
    {
        // Separate advisory lock per tree — AnalyticHierarchy and ProductHierarchy are independent
        long key = typeof(TPath) == typeof(ProductHierarchy) ? 1953654118L : TreeLockKey;
        await _db.Database.ExecuteSqlRawAsync($"SELECT pg_advisory_xact_lock({key})", ct);
    }

    /// <summary>
    /// Lets callers outside this class serialize analytic-tree writes on the same key the class
    /// uses.
    /// </summary>
    public Task AcquireAnalyticTreeLockAsync(CancellationToken ct)
        => AcquireTreeLockAsync<AnalyticHierarchy>(ct);

    /// <summary>
    /// Reads schema and table from the EF model so the raw SQL follows the mapping; an unmapped
    /// type throws, and a type with no schema set is taken to be in 'public'.
    /// </summary>
    private (string Schema, string TableName) GetTableName<TEntity>() where TEntity : class
    {
        IEntityType entityType = _db.Model.FindEntityType(typeof(TEntity))
            ?? throw new InvalidOperationException($"Entity type {typeof(TEntity).Name} not found in model");

        string schema = entityType.GetSchema() ?? "public";
        string tableName = entityType.GetTableName()!;

        return (schema, tableName);
    }

    /// <summary>
    /// Creates this map's row in the TPath tree only when it is missing. Title, level, notation and
    /// identifier are copied from Maps, status and approve date from its approval process, and a
    /// missing CurrentState falls back to 1.
    /// </summary>
    private async Task EnsurePathExistsAsync<TPath>(Guid mapId, CancellationToken ct) where TPath : BaseHierarchy, new()
    {
        // Schema and table are quoted straight into the SQL text below; only mapId goes in as a
        // parameter.
        var (schema, tableName) = GetTableName<TPath>();

        // existing_path gates everything. parent_candidate joins the existing row, so a map
        // without a row finds no parent and COALESCE falls through to '-1'. A map "m1" therefore
        // gets Path "m1.-1". WHERE NOT EXISTS means an existing row is
        // never inserted again or changed. ON CONFLICT covers a concurrent insert for the same
        // MapId, which needs a unique index on "MapId".
        string sql = $@"
WITH existing_path AS (
  SELECT * FROM ""{schema}"".""{tableName}"" WHERE ""MapId"" = @mapId LIMIT 1
),
parent_candidate AS (
  SELECT pm.""Id"", pm.""Identifier"", ep.""Path""::text AS ""ChildPath""
  FROM ""ProcessModeling"".""Maps"" lm
  JOIN ""BusinessKit"".""MapLevelRelations"" mlr
    ON mlr.""ChildMapIdentifier"" = lm.""Identifier""
   AND mlr.""IsActive"" = true
  JOIN ""ProcessModeling"".""Maps"" pm
    ON pm.""Identifier"" = mlr.""ParentMapIdentifier""
  JOIN existing_path ep
    ON ep.""MapId"" = lm.""Id""
  WHERE lm.""Id"" = @mapId
    AND NOT ep.""Path""::text ~ ('(^|\.)' || pm.""Identifier"" || '(\.|$)')
  ORDER BY mlr.""UpdatedAt"" DESC
  LIMIT 1
),
base_path AS (
  SELECT
    COALESCE(
      (SELECT ""ChildPath"" FROM parent_candidate LIMIT 1),
      (SELECT ""Path""::text FROM ""{schema}"".""{tableName}"" WHERE ""MapId"" = @mapId LIMIT 1),
      '-1'
    ) AS base_path
)
INSERT INTO ""{schema}"".""{tableName}""
  (""MapId"", ""Path"", ""Title"", ""Level"", ""Notation"", ""NotationVariant"", ""Status"",
   ""Identifier"", ""ApproveDate"", ""CreatedOn"", ""LastUpdatedAt"")
SELECT
    @mapId,
    CASE
        WHEN (SELECT ""MapId"" FROM existing_path LIMIT 1) IS NULL THEN
            (@mapId::text || '.' || bp.base_path)::ltree
        ELSE
            (SELECT ""Path"" FROM existing_path LIMIT 1)
    END AS ""Path"",
    (SELECT ""Title""          FROM ""ProcessModeling"".""Maps"" WHERE ""Id"" = @mapId LIMIT 1),
    (SELECT ""Level""          FROM ""ProcessModeling"".""Maps"" WHERE ""Id"" = @mapId LIMIT 1),
    (SELECT ""Notation""       FROM ""ProcessModeling"".""Maps"" WHERE ""Id"" = @mapId LIMIT 1),
    (SELECT ""NotationVariant"" FROM ""ProcessModeling"".""Maps"" WHERE ""Id"" = @mapId LIMIT 1),
    COALESCE((SELECT ""CurrentState"" FROM ""BusinessKit"".""ApprovalProcesses"" WHERE ""MapId"" = @mapId LIMIT 1), 1),
    (SELECT ""Identifier""     FROM ""ProcessModeling"".""Maps"" WHERE ""Id"" = @mapId LIMIT 1),
    (SELECT ""PublishDateTime"" FROM ""BusinessKit"".""ApprovalProcesses"" WHERE ""MapId"" = @mapId LIMIT 1),
    NOW(), NOW()
FROM base_path bp
WHERE NOT EXISTS (SELECT 1 FROM existing_path)
ON CONFLICT (""MapId"") DO NOTHING;
        ";

        // The affected row count, 1 for a fresh insert and 0 when the row existed or a concurrent
        // insert won, is discarded.
        await _db.Database.ExecuteSqlRawAsync(sql, new[] {
            new Npgsql.NpgsqlParameter("mapId", mapId)
        }, ct);
    }

    /// <summary>
    /// Rewrites the child's row and every row whose Path has the child's path as prefix, after
    /// locking both anchor rows FOR UPDATE. subpath keeps the child's last label onward: child
    /// 'a.b.c' (nlevel 3) under new parent 'x.y' turns 'a.b.c' into 'x.y.c' and 'a.b.c.d' into
    /// 'x.y.c.d'. A missing parent or child row makes it a no-op.
    /// </summary>
    private async Task MoveSubtreeAsync<TPath>(Guid childMapId, Guid newParentMapId, CancellationToken ct) where TPath : BaseHierarchy, new()
    {
        var (schema, tableName) = GetTableName<TPath>();

        string sql = $@"
WITH new_parent AS (
  SELECT ""Path"" AS p FROM ""{schema}"".""{tableName}"" WHERE ""MapId"" = @newParent FOR UPDATE
),
child AS (
  SELECT ""Path"" AS p FROM ""{schema}"".""{tableName}"" WHERE ""MapId"" = @child FOR UPDATE
),
plen AS (
  SELECT nlevel(p) AS l FROM child
)
UPDATE ""{schema}"".""{tableName}"" t
SET ""Path"" = (SELECT p FROM new_parent) || subpath(t.""Path"", (SELECT l - 1 FROM plen))
WHERE t.""Path"" <@ (SELECT p FROM child)
  AND EXISTS (SELECT 1 FROM new_parent)
  AND EXISTS (SELECT 1 FROM child);";

        await _db.Database.ExecuteSqlRawAsync(sql, new[] {
            new Npgsql.NpgsqlParameter("newParent", newParentMapId),
            new Npgsql.NpgsqlParameter("child",     childMapId),
        }, ct);
    }

    /// <summary>
    /// Batch subtree move for multiple child maps under one parent.
    /// </summary>
    private async Task MoveSubtreeAsync<TPath>(Guid[] childMapIds, Guid newParentMapId, CancellationToken ct) where TPath : BaseHierarchy, new()
    {
        // Each child's subtree is cut at that child's own nlevel, joined by MapId, so children at
        // different depths move in one statement. An empty or unmatched id array leaves the
        // children set empty and changes nothing.
        var (schema, tableName) = GetTableName<TPath>();

        string sql = $@"
            WITH new_parent AS (
                SELECT ""Path"" AS p
                FROM ""{schema}"".""{tableName}""
                WHERE ""MapId"" = @newParent
                FOR UPDATE
            ),
            children AS (
                SELECT ""MapId"", ""Path"" AS p
                FROM ""{schema}"".""{tableName}""
                WHERE ""MapId"" = ANY(@childIds)
                FOR UPDATE
            ),
            plen AS (
                SELECT ""MapId"", nlevel(p) AS l
                FROM children
            )
            UPDATE
                ""{schema}"".""{tableName}"" t
            SET
                ""Path"" = (SELECT p FROM new_parent) || subpath(t.""Path"", pl.l - 1)
            FROM
                children ch
            JOIN
                plen pl
            ON
                pl.""MapId"" = ch.""MapId""
            WHERE
                t.""Path"" <@ ch.p
                AND EXISTS (SELECT 1 FROM new_parent)
                AND EXISTS (SELECT 1 FROM children);";

        // The Guid array binds to @childIds as a PostgreSQL array for ANY.
        await _db.Database.ExecuteSqlRawAsync(sql, new object[] {
            new Npgsql.NpgsqlParameter("newParent", newParentMapId),
            new Npgsql.NpgsqlParameter("childIds",  childMapIds),
        }, ct);
    }

    /// <summary>
    /// Makes the child's own label the first one: 'a.b.c' becomes 'c' and 'a.b.c.d' becomes 'c.d',
    /// cutting the subtree loose from its ancestors. Without a child row nothing changes. Like the
    /// move methods, it takes row locks but no advisory lock.
    /// </summary>
    private async Task DetachSubtreeAsync<TPath>(Guid childMapId, CancellationToken ct) where TPath : BaseHierarchy, new()
    {
        var (schema, tableName) = GetTableName<TPath>();

        string sql = $@"
WITH child AS (
  SELECT ""Path"" AS p FROM ""{schema}"".""{tableName}"" WHERE ""MapId"" = @child FOR UPDATE
),
plen AS (
  SELECT nlevel(p) AS l FROM child
)
UPDATE ""{schema}"".""{tableName}"" t
SET ""Path"" = subpath(t.""Path"", (SELECT l - 1 FROM plen))
WHERE t.""Path"" <@ (SELECT p FROM child)
  AND EXISTS (SELECT 1 FROM child);";

        await _db.Database.ExecuteSqlRawAsync(sql, new[] {
            new Npgsql.NpgsqlParameter("child", childMapId),
        }, ct);
    }
}
