/*
 * Reads and changes the branch records of a process map through the EF Core context and maps
 * entities to BranchInfo for callers. Lookups use no-tracking queries, and the branch hierarchy
 * comes from each branch's LTree path: the path is split into ids to find ancestors and matched by
 * containment to find descendants. Deletion is soft: it sets DeletedOn and DeletedBy and flags the
 * matching map projections as deleted. Changes made on tracked entities, SaveBranchInfoAsync
 * included, are only staged until the caller saves the context. ExecuteUpdateAsync calls write to
 * the database at once, so one method can both stage some changes and write others immediately.
 */
using WelveLia.Domain.Common.Extensions;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions.Branch;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;

namespace WelveLia.Infrastructure.Persistence.Stores;

/// <summary>
/// Every method shares one context instance, so its change tracker holds the edits that the staging
/// methods leave for a later save.
/// </summary>
public class BranchMetadataStore(
    PSDatabaseContext context,
    IMapper mapper,
    IDateTimeProvider dateTimeProvider,
    ILogger<BranchMetadataStore> logger) : IBranchMetadataStore
{
    public async Task<BranchInfo> GetBranchInfoAsync(Guid branchId, CancellationToken ct = default)
    {
        var entity = await context.Branches
            .Include(b => b.Map)
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == branchId, ct);

        // A missing branch throws here, while the other lookups return an empty result or false.
        if (entity is null)
        {
            logger.LogError("Branch not found. Id: {BranchId}", branchId);
            throw new BranchNotFoundException(branchId);
        }

        // Only this method loads the Map navigation, so BranchInfo from the other methods is
        // mapped without it.
        return mapper.Map<BranchInfo>(entity);
    }

    public async Task<IEnumerable<BranchInfo>> GetBranchHistoryAsync(Guid branchId, CancellationToken ct = default)
    {
        var entity = await context.Branches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == branchId, ct);

        // An unknown id yields an empty sequence instead of an exception.
        if (entity is null) return Enumerable.Empty<BranchInfo>();

        // Each dot-separated path label is read back as a branch id, so the result can include
        // the branch itself. Labels that match no id are dropped.
        LTree path = entity.Path.Value;
        var parents = path.SplitIntoGuid().ToList();

        var branchIds = await context.Branches
            .AsNoTracking()
            .Where(b => parents.Contains(b.Id))
            .ToListAsync(ct);

        // The query has no ordering, so results come back in database order, not in path order.
        return branchIds.Select(e => mapper.Map<BranchInfo>(e));
    }

    public Task SaveBranchInfoAsync(BranchInfo branchInfo, PublishedVersionEntity newPublished,
        CancellationToken ct = default)
    {
        // The mapped entity is a new instance, and the published version is attached to it before
        // it is tracked.
        var entity = mapper.Map<BranchInfoEntity>(branchInfo);
        entity.PublishedVersion = newPublished;

        // An instance already tracked with this key is updated in place, because attaching a
        // second instance with the same key would make EF Core throw.
        var local = context.Branches.Local.FirstOrDefault(b => b.Id == branchInfo.Id);
        if (local is not null)
            mapper.Map(entity, local);
        else
            context.Entry(entity).State = context.Branches.Any(e => e.Id == branchInfo.Id)
                ? EntityState.Modified
                : EntityState.Added;

        logger.LogDebug("{Mode} branch {Id} staged.",
            entity.DeletedOn.HasValue ? "Update" : "Create", entity.Id);

        // Nothing is written here; the staged change persists only when the caller saves the
        // context.
        return Task.CompletedTask;
    }

    public async Task<IEnumerable<BranchInfo>> GetDescendantBranchesAsync(Guid parentBranchId,
        CancellationToken ct = default)
    {
        var parentEntity = await context.Branches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == parentBranchId, ct);

        if (parentEntity is null)
            return Enumerable.Empty<BranchInfo>();

        var parentPath = parentEntity.Path.Value;

        var descendants = await context.Branches
            .AsNoTracking()
            .Where(b => b.Path.Value.IsDescendantOf(parentPath) && b.Id != parentBranchId)
            .ToListAsync(ct);

        return descendants.Select(e => mapper.Map<BranchInfo>(e));
    }

    public Task MarkBranchAsDeletedAsync(Guid branchId, Guid userId, CancellationToken ct = default)
    {
        return ChangeDeleteFlag(branchId, userId, ct);
    }

    public async Task<int> DeleteBranches(Guid parentBranchId, Guid userId, CancellationToken ct)
    {
        // For example, a parent with two descendants that are both found returns 1 + 1 + 1 = 3;
        // ids that no longer exist add 0.
        var count = await ChangeDeleteFlag(parentBranchId, userId, ct);
        foreach (var descendant in await GetDescendantBranchesAsync(parentBranchId, ct))
            count += await ChangeDeleteFlag(descendant.Id, userId, ct);
        return count;
    }

    public async Task<int> SoftDeleteBranchesByAggregateId(Guid aggregateId, Guid userId, CancellationToken ct = default)
    {
        // This bulk update runs immediately and bypasses the change tracker. It also matches rows
        // that are already deleted, giving them a new timestamp, which here comes from the system
        // clock rather than dateTimeProvider.
        var affected = await context.Branches
            .Where(b => b.MapId == aggregateId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.DeletedBy, userId)
                .SetProperty(x => x.DeletedOn, DateTimeOffset.UtcNow), ct);

        // Projections are matched by map id, so every projection of the map is flagged, not only
        // those of the updated branches.
        await context.MapProjections
            .Where(p => p.MapId == aggregateId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, true), ct);

        logger.LogInformation("Soft-deleted {Count} branches for aggregate {AggregateId}", affected, aggregateId);
        return affected;
    }

    public async Task<int> RestoreBranchesByAggregateId(Guid aggregateId, CancellationToken ct = default)
    {
        // IgnoreQueryFilters lets rows hidden by any global filter be matched. Only deleted rows
        // are cleared, so the count reports the branches that were actually restored.
        var affected = await context.Branches
            .IgnoreQueryFilters()
            .Where(b => b.MapId == aggregateId && b.DeletedOn != null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.DeletedBy, (Guid?)null)
                .SetProperty(x => x.DeletedOn, (DateTimeOffset?)null), ct);

        await context.MapProjections
            .IgnoreQueryFilters()
            .Where(p => p.MapId == aggregateId && p.IsDeleted)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, false), ct);

        logger.LogInformation("Restored {Count} branches for aggregate {AggregateId}", affected, aggregateId);
        return affected;
    }

    public async Task<bool> IsBranchPublishedAsync(Guid branchId, CancellationToken ct = default)
    {
        // For an unknown id, FirstOrDefaultAsync yields false, the default bool, so a missing
        // branch reads as unpublished.
        var isPublished = await context.Branches
            .AsNoTracking()
            .Where(b => b.Id == branchId)
            .Select(b => b.PublishedVersion != null)
            .FirstOrDefaultAsync(ct);

        return isPublished;
    }

    public async Task<bool> IsLatestDraftBranchAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
    {
        var latestDraftBranchId = await GetLatestDraftBranchIdAsync(mapId, ct);
        // When the map has no draft, the id is null and the comparison is false for every
        // branchId.
        return latestDraftBranchId == branchId;
    }

    public async Task<Guid?> GetLatestDraftBranchIdAsync(Guid mapId, CancellationToken ct = default)
    {
        // A draft is a live branch with no published version; the most recently created one wins,
        // and null is returned when there is none.
        var latestDraftBranchId = await context.Branches
            .AsNoTracking()
            .Where(b => b.MapId == mapId &&
                        b.DeletedOn == null &&
                        b.PublishedVersion == null)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => (Guid?)b.Id)
            .FirstOrDefaultAsync(ct);

        return latestDraftBranchId;
    }

    public async Task<IEnumerable<BranchInfo>> GetAllDraftBranchesAsync(Guid mapId, CancellationToken ct = default)
    {
        var draftBranches = await context.Branches
            .AsNoTracking()
            .Where(b => b.MapId == mapId &&
                        b.DeletedOn == null &&
                        b.PublishedVersion == null)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(ct);

        return draftBranches.Select(e => mapper.Map<BranchInfo>(e));
    }

    public async Task<int> SoftDeleteAllDraftBranchesAsync(Guid mapId, Guid userId, CancellationToken ct = default)
    {
        // The query is tracked, so the DeletedOn and DeletedBy edits below are staged for the next
        // save rather than written now.
        var draftBranches = await context.Branches
            .Where(b => b.MapId == mapId &&
                        b.DeletedOn == null &&
                        b.PublishedVersion == null)
            .ToListAsync(ct);

        if (!draftBranches.Any())
            return 0;

        foreach (var branch in draftBranches)
        {
            branch.DeletedOn = dateTimeProvider.UtcNow;
            branch.DeletedBy = userId;
        }

        var branchIds = draftBranches.Select(b => b.Id).ToList();
        // The projections are flagged immediately, so they are already marked deleted while the
        // branch edits above still wait for a save.
        await context.MapProjections
            .Where(p => branchIds.Contains(p.BranchId))
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, true), ct);

        logger.LogInformation("Soft-deleted {Count} draft branches for map {MapId} after publish", draftBranches.Count, mapId);
        return draftBranches.Count;
    }

    /// <summary>
    /// Soft-delete draft branches EXCEPT target, AND migrate comments to target first
    /// </summary>
    public async Task<int> SoftDeleteAllDraftBranchesAsync(
        Guid mapId,
        Guid userId,
        Guid targetPublishedBranchId,
        CancellationToken ct = default)
    {
        // The target branch is excluded, so it survives even when it is itself still an
        // unpublished draft.
        var draftBranches = await context.Branches
            .Where(b => b.MapId == mapId &&
                        b.DeletedOn == null &&
                        b.PublishedVersion == null &&
                        b.Id != targetPublishedBranchId)
            .ToListAsync(ct);

        if (!draftBranches.Any())
            return 0;

        var draftIds = draftBranches.Select(b => b.Id).ToList();
        // Comments move before the drafts are flagged. For example, three comments on two excluded
        // drafts are all reassigned to the target, and commentsMigrated is 3.
        var commentsMigrated = await context.MapComments
            .Where(c => draftIds.Contains(c.CreatedOnBranchId))
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.CreatedOnBranchId, targetPublishedBranchId), ct);

        if (commentsMigrated > 0)
        {
            logger.LogInformation(
                "Migrated {Count} comments from draft branches to published branch {TargetBranchId} for map {MapId}",
                commentsMigrated, targetPublishedBranchId, mapId);
        }

        foreach (var branch in draftBranches)
        {
            branch.DeletedOn = dateTimeProvider.UtcNow;
            branch.DeletedBy = userId;
        }

        await context.MapProjections
            .Where(p => draftIds.Contains(p.BranchId))
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, true), ct);

        logger.LogInformation("Soft-deleted {Count} draft branches for map {MapId} after publish", draftBranches.Count,
            mapId);
        return draftBranches.Count;
    }

    private async Task<int> ChangeDeleteFlag(Guid branchId, Guid userId, CancellationToken ct)
    {
        // The branch is loaded with tracking, so the changes below are staged and Update marks
        // every property of the entity as modified.
        var branch = await context.Branches
            .FirstOrDefaultAsync(b => b.Id == branchId, ct);

        if (branch is null) return 0;

        branch.DeletedOn = dateTimeProvider.UtcNow;
        branch.DeletedBy = userId;
        context.Branches.Update(branch);

        await context.MapProjections
            .Where(p => p.BranchId == branchId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, true), ct);

        // The return value is 1 for a staged branch and 0 for a missing one, and DeleteBranches
        // adds these up into its count.
        return 1;
    }
}
