using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.PmmCore;
using WelveLia.Projections.Models.Properties;
using WelveLia.PmmTools;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Returns node property rows for every map the resolver maps to a current branch. Rows come
    /// from one of three sources per map, and a map never mixes sources.
    /// </summary>
    public async Task<List<AnalyticEffectivePropertyValue>> GetEffectivePropertyValuesByBranchIdAsync(
        CancellationToken ct)
    {
        // --------------------------------------------------
        // Phase -1: Derive Analytic Branch
        // Any branch may request; internally resolve to the
        // appropriate analytic branch
        //
        // This is essential because AnalyticEffectivePropertyValues
        // need to be consistent throughout all branches.
        // --------------------------------------------------
        var candidateBranches = await _databaseContext.Branches
            .AsNoTracking()
            .Where(b => b.DeletedOn == null)
            .Select(b => new { b.Id, b.MapId, IsPublished = b.PublishedVersion != null })
            .ToListAsync(ct);

        // Resolve current branches for all candidate maps
        var candidateMapIds = candidateBranches.Select(b => b.MapId).Distinct().ToHashSet();
        // Maps the resolver leaves out get no rows at all, even if they have undeleted branches.
        Dictionary <Guid, Guid> resolvedBranches = await _branchResolver.ResolveCurrentBranchesAsync(candidateMapIds, ct);

        // With no resolved maps there is nothing to query, so no further database or store calls
        // are made.
        if (resolvedBranches.Count == 0)
            return [];

        // --------------------------------------------------
        // Phase 0: Identify maps with Draft branches
        // For Published Branch: prefer AnalyticEffectivePropertyValues (already has inherited values),
        // fallback to ProductPropertyValues + PublishedVersions.
        // For Draft Branch: AnalyticEffectivePropertyValues only stores published content,
        // so a map whose Hot Layer is not synced falls back to ES.
        // Why not mix? A field may exist in Published Branch and not in the
        // current Draft branch. Mixing strategies would mean combining results from
        // either AEPV or PV/ES within the same rows, which can cause duplicates.
        // --------------------------------------------------
        var mapsWithDraft = candidateBranches.Where(b => !b.IsPublished).Select(b => b.MapId).ToHashSet();

        // For Draft branches, check HL AciveAggregate to see if Hot Layer is synced.
        // An active aggregate on the requested branch has events still pending in the Hot Layer,
        // so AEPV lags behind it: such a map is dirty (not synced) and skips AEPV.
        var hotLayerDirtyMapIds = new HashSet<Guid>();
        if (_hotLayerStore != null)
        {
            try
            {
                var active = await _hotLayerStore.GetActiveAggregatesAsync(ct);
                foreach (var (mapId, activeBranchId) in active)
                {
                    // A map is recorded only when the hot layer's active branch equals the branch
                    // resolved for it.
                    if (resolvedBranches.TryGetValue(mapId, out var requestedBranch)
                        && activeBranchId == requestedBranch)
                        hotLayerDirtyMapIds.Add(mapId);
                }
            }
            catch (Exception ex)
            {
                // The set stays empty here, so the filter below sends every resolved map to the
                // analytic query.
                _logger.LogWarning(ex, "Failed to check Hot Layer active aggregates. Using projections for all maps.");
            }
        }

        // --------------------------------------------------
        // Determine which maps to query from AnalyticEffectivePropertyValues
        // --------------------------------------------------
        var analyticMapIds = resolvedBranches.Keys
            .Where(mapId => !mapsWithDraft.Contains(mapId) ||
                            (hotLayerDirtyMapIds.Count == 0 || !hotLayerDirtyMapIds.Contains(mapId)))
            .ToHashSet();

        // --------------------------------------------------
        // Phase 1: Query AnalyticEffectivePropertyValues
        // for maps that use Analytic Tables
        // --------------------------------------------------
        List<AnalyticEffectivePropertyValue> allRows = await _databaseContext.AnalyticEffectivePropertyValues
            .AsNoTracking()
            .Where(pv => (int)pv.ElementType == (int)PropertyElementType.Node &&
                         analyticMapIds.Contains(pv.MapId))
            .ToListAsync(ct);

        // The indexer cannot throw, because analyticMapIds is a subset of resolvedBranches keys.
        // Rows stored for other branches of the same map are dropped.
        var results = allRows.Where(r =>
        {
            var branchId = resolvedBranches[r.MapId];
            return r.BranchId == branchId;
        }).ToList();

        // A map counts as covered as soon as it has one row for its resolved branch. A map with
        // rows only for other branches falls through to the fallbacks.
        var coveredMapIds = results.Select(r => r.MapId).ToHashSet();

        // --------------------------------------------------
        // Phase 2: Fallback – maps missing from
        // AnalyticEffectivePropertyValues entirely.
        // ProductPropertyValues are checked first; maps still
        // missing afterwards are loaded from ES.
        // --------------------------------------------------

        // Phase 2A: PublishedVersions + ProductPropertyValues fallback.
        var missingPublishedOnly = resolvedBranches.Keys
            .Where(mapId => !mapsWithDraft.Contains(mapId) &&
                !coveredMapIds.Contains(mapId)).ToHashSet();

        // Uncovered draft maps are left out here and go to the event store fallback below.
        if (missingPublishedOnly.Count > 0)
        {
            // Get published versions using the single set-based query
            var publishedVersionsQuery = await _databaseContext.PublishedVersions
                .AsNoTracking()
                .Where(pv => missingPublishedOnly.Contains(pv.MapId))
                .GroupBy(pv => pv.MapId)
                .Select(g => new
                {
                    MapId = g.Key,
                    Version = g.Max(pv => pv.PublishedVersionNumber)
                })
                .ToListAsync(ct);

            // Only the highest version per map is kept, e.g. versions 1, 2 and 3 give 3. Maps with
            // no published version are absent here and end up in the event store fallback.
            var versionByMapId = publishedVersionsQuery.ToDictionary(x => x.MapId, x => x.Version);

            if (versionByMapId.Count > 0)
            {
                // Load ProductPropertyValues for those versions
                var productPropertyValues = await _databaseContext.ProductPropertyValues
                    .AsNoTracking()
                    .Where(pv => versionByMapId.Keys.Contains(pv.MapId)
                                 && (int)pv.ElementType == (int)PropertyElementType.Node)
                    .ToListAsync(ct);

                foreach (var pv in productPropertyValues)
                {
                    if (!versionByMapId.TryGetValue(pv.MapId, out var expectedVersion)) continue;
                    // Rows from older published versions are ignored.
                    if (pv.PublishedVersionNumber != expectedVersion) continue;

                    // The row keeps the snapshot's Id but is labelled with the resolved branch, so
                    // published content appears under the requested branch.
                    results.Add(new AnalyticEffectivePropertyValue
                    {
                        Id = pv.Id,
                        MapId = pv.MapId,
                        BranchId = resolvedBranches[pv.MapId],
                        ElementId = pv.ElementId,
                        ElementType = pv.ElementType,
                        Properties = pv.Properties,
                        LastUpdatedAt = pv.LastEvaluatedAt,
                        SourceInfo = $"From ProductPropertyValues v{expectedVersion}"
                    });
                }
            }
        }

        // Check which maps still have no data after AEPV + PPV
        coveredMapIds = results.Select(r => r.MapId).ToHashSet();
        // A map whose latest published version has no node rows is still missing here.
        var stillMissing = resolvedBranches.Keys
            .Where(mapId => !coveredMapIds.Contains(mapId)).ToHashSet();

        foreach (var mapId in stillMissing)
        {
            var branchId = resolvedBranches[mapId];
            try
            {
                // long.MaxValue loads the aggregate with all events applied.
                var mapAggregate =
                    await _mapRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);

                // A missing aggregate is skipped without a log entry.
                if (mapAggregate is null) continue;

                foreach (var node in mapAggregate.Nodes)
                {
                    // Nodes without properties add no row.
                    var properties = node.Properties?.Cast<PropertyStateBase>().ToList();
                    if (properties is not { Count: > 0 })
                        continue;

                    // The Id and LastUpdatedAt are generated per call, so they differ between
                    // calls for the same node.
                    results.Add(new AnalyticEffectivePropertyValue
                    {
                        Id = Guid.NewGuid(),
                        MapId = mapId,
                        BranchId = branchId,
                        ElementId = node.NodeId,
                        ElementType = PropertyElementType.Node,
                        Properties = properties,
                        LastUpdatedAt = DateTimeOffset.UtcNow,
                        SourceInfo = "ES fallback"
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure on one map does not stop the others. A cancellation raised inside
                // LoadAsync is caught here as well, and the loop continues.
                _logger.LogWarning(ex,
                    "Failed to load aggregate for Map {MapId}, Branch {BranchId}. Skipping.",
                    mapId, branchId);
            }
        }

        return results;
    }
}
