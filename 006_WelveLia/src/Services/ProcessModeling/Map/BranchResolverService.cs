/*
 * Picks which branch of a process map callers should read by falling back through drafts,
 * published versions, active pointers and projections until one of them yields a branch id. The
 * single-map methods run up to five no-tracking queries in turn and stop at the first non-empty
 * result. The batch methods resolve many maps at once and leave out maps with no match. Tree type
 * Product narrows resolution to published versions that have a PublishedAt value, while every
 * other tree type uses the draft-first order. Nothing is written, and the injected context is the
 * only state.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map
{
    public sealed class BranchResolverService : IBranchResolverService
    {
        private readonly PSDatabaseContext _dbContext;

        public BranchResolverService(PSDatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Resolves the appropriate branch for a given map following the standard hierarchy:
        /// draft branch -> published version branch -> active pointer branch -> latest projection branch -> any branch.
        /// </summary>
        public async Task<Guid?> ResolveBranchAsync(Guid mapId, CancellationToken ct)
        {
            // FirstOrDefaultAsync over a Guid projection yields Guid.Empty rather than null when
            // no row matches, which is why each step compares against Guid.Empty. A draft here is
            // a non-deleted branch with no PublishedVersion, and the newest by CreatedAt wins.
            var latestDraftBranch = await _dbContext.Branches
                .AsNoTracking()
                .Where(b => b.MapId == mapId && b.DeletedOn == null && b.PublishedVersion == null)
                .OrderByDescending(b => b.CreatedAt)
                .Select(b => b.Id)
                .FirstOrDefaultAsync(ct);

            if (latestDraftBranch != Guid.Empty)
                return latestDraftBranch;

            // Takes the source branch of the highest PublishedVersionNumber. Unlike the Product
            // path, versions without a PublishedAt are also considered.
            var latestPublishedVersion = await _dbContext.PublishedVersions
                .AsNoTracking()
                .Where(pv => pv.MapId == mapId)
                .OrderByDescending(pv => pv.PublishedVersionNumber)
                .Select(pv => pv.SourceBranchId)
                .FirstOrDefaultAsync(ct);

            if (latestPublishedVersion != Guid.Empty)
                return latestPublishedVersion;

            // No ordering is applied, so if several pointers exist for the map, which one comes
            // back is left to the database.
            var activePointer = await _dbContext.ActivePointers
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.MapId == mapId, ct);

            if (activePointer != null)
                return activePointer.BranchId;

            // The projection with the most recent LastUpdatedAt supplies the branch.
            var latestProjection = await _dbContext.MapProjections
                .AsNoTracking()
                .Where(p => p.MapId == mapId)
                .OrderByDescending(p => p.LastUpdatedAt)
                .Select(p => p.BranchId)
                .FirstOrDefaultAsync(ct);

            if (latestProjection != Guid.Empty)
                return latestProjection;

            // Same filter as the first query minus the PublishedVersion test. Because no draft was
            // found, any row returned here is a non-deleted branch that has a PublishedVersion.
            var anyDraftBranch = await _dbContext.Branches
                .AsNoTracking()
                .Where(b => b.MapId == mapId && b.DeletedOn == null)
                .OrderByDescending(b => b.CreatedAt)
                .Select(b => b.Id)
                .FirstOrDefaultAsync(ct);

            // Turns the Guid.Empty sentinel into null so callers see an explicit absence of a
            // branch.
            return anyDraftBranch == Guid.Empty ? null : anyDraftBranch;
        }

        /// <summary>
        /// Resolves the appropriate branch for a given map following the standard hierarchy by tree type:
        /// - Standard View: latest draft branch -> published version branch -> active pointer branch -> latest projection branch
        /// - Published View: latest published version branch
        /// </summary>
        public async Task<Guid?> ResolveBranchByTreeTypeAsync(Guid mapId, TreeType treeType, CancellationToken ct)
        {
            // Product reads only versions that have PublishedAt set and never falls back to
            // drafts, pointers or projections, so a map with none yields null.
            if (treeType == TreeType.Product)
            {
                var latestPublishedVersion = await _dbContext.PublishedVersions
                    .AsNoTracking()
                    .Where(p => p.MapId == mapId && p.PublishedAt != null)
                    .OrderByDescending(p => p.PublishedVersionNumber)
                    .Select(p => p.SourceBranchId)
                    .FirstOrDefaultAsync(ct);

                return latestPublishedVersion == Guid.Empty ? null : latestPublishedVersion;
            }
            else
            {
                // Same order as ResolveBranchAsync but ending at projections: when all four
                // lookups come back empty the result is null, without the extra any-branch scan.
                var latestDraftBranch = await _dbContext.Branches
                    .AsNoTracking()
                    .Where(b => b.MapId == mapId && b.DeletedOn == null && b.PublishedVersion == null)
                    .OrderByDescending(b => b.CreatedAt)
                    .Select(b => b.Id)
                    .FirstOrDefaultAsync(ct);

                if (latestDraftBranch != Guid.Empty)
                    return latestDraftBranch;

                var latestPublishedVersion = await _dbContext.PublishedVersions
                    .AsNoTracking()
                    .Where(pv => pv.MapId == mapId)
                    .OrderByDescending(pv => pv.PublishedVersionNumber)
                    .Select(pv => pv.SourceBranchId)
                    .FirstOrDefaultAsync(ct);

                if (latestPublishedVersion != Guid.Empty)
                    return latestPublishedVersion;

                var activePointer = await _dbContext.ActivePointers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.MapId == mapId, ct);

                if (activePointer != null)
                    return activePointer.BranchId;

                var latestProjection = await _dbContext.MapProjections
                    .AsNoTracking()
                    .Where(p => p.MapId == mapId)
                    .OrderByDescending(p => p.LastUpdatedAt)
                    .Select(p => p.BranchId)
                    .FirstOrDefaultAsync(ct);

                return latestProjection == Guid.Empty ? null : latestProjection;
            }
        }

        /// <summary>
        /// Batch resolve current branches for multiple maps in a single query.
        /// </summary>
        public async Task<Dictionary<Guid, Guid>> ResolveCurrentBranchesAsync(HashSet<Guid> mapIds, CancellationToken ct)
        {
            // Returns an empty dictionary without querying when no map ids are given.
            if (mapIds.Count == 0)
                return new Dictionary<Guid, Guid>();

            // Loads every branch of the requested maps, except deleted drafts, and picks in
            // memory. Maps with no branches get no entry in the result.
            var allBranches = await _dbContext.Branches
                .AsNoTracking()
                .Where(b => mapIds.Contains(b.MapId) && (b.DeletedOn == null || b.PublishedVersion != null))
                .Select(b => new { b.Id, b.MapId, b.CreatedAt, IsPublished = b.PublishedVersion != null, VersionNumber = b.PublishedVersion != null ? (int?)b.PublishedVersion.PublishedVersionNumber : null })
                .ToListAsync(ct);

            // Grouping and selection happen in memory over the loaded rows. Example: map M with
            // drafts D1 and D2 (D2 created later) plus published P3 resolves to D2, and with only
            // P2 (version 2) and P3 (version 3) it resolves to P3. This path never consults active
            // pointers or projections and returns the branch's own Id rather than a
            // SourceBranchId.
            var currentBranches = allBranches
                .GroupBy(b => b.MapId)
                .Select(g =>
                {
                    var draft = g.Where(b => !b.IsPublished).OrderByDescending(b => b.CreatedAt).FirstOrDefault();
                    if (draft != null)
                        return (MapId: g.Key, BranchId: draft.Id);

                    // First cannot throw here: every group holds at least one row, and each row is
                    // either unpublished (handled above) or published. Published branches are kept
                    // even when deleted, while drafts passed the filter only if not deleted.
                    var latestPublished = g.Where(b => b.IsPublished).OrderByDescending(b => b.VersionNumber).First();
                    return (MapId: g.Key, BranchId: latestPublished.Id);
                })
                .ToDictionary(x => x.MapId, x => x.BranchId);

            return currentBranches;
        }

        /// <summary>
        /// Batch resolve current branches for multiple maps by tree type in a single query.
        /// </summary>
        public async Task<Dictionary<Guid, Guid>> ResolveCurrentBranchesByTreeTypeAsync(HashSet<Guid> mapIds, TreeType treeType, CancellationToken ct)
        {
            if (mapIds.Count == 0)
                return new Dictionary<Guid, Guid>();

            // For Product, the grouping and the pick of the highest PublishedVersionNumber per map
            // are expressed in the query itself. Maps with no version carrying PublishedAt are
            // absent from the dictionary.
            if (treeType == TreeType.Product)
            {
                var publishedBranches = await _dbContext.PublishedVersions
                    .AsNoTracking()
                    .Where(pv => mapIds.Contains(pv.MapId) && pv.PublishedAt != null)
                    .GroupBy(pv => pv.MapId)
                    .Select(g => g.OrderByDescending(pv => pv.PublishedVersionNumber).Select(pv => new { MapId = pv.MapId, SourceBranchId = pv.SourceBranchId }).First())
                    .ToDictionaryAsync(x => x.MapId, x => x.SourceBranchId, ct);

                return publishedBranches;
            }

            // Every other tree type reuses the draft-first batch resolution, which repeats the
            // empty-set check.
            return await ResolveCurrentBranchesAsync(mapIds, ct);
        }
    }
}
