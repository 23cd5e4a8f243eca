using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

/// swt-wu9: curation writes and the orphan query. Curation attaches to cluster ids within
/// the selected model epoch; a local-id collision across epochs is disambiguated by
/// EpochRunId under the PK (EpochRunId, ClusterLocalId) (design Federation).
public class ClusterCurationService
{
    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public ClusterCurationService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    /// Upserts the customer label for a cluster of the selected epoch. An empty or
    /// whitespace name clears the label. False when there is no selected epoch or the
    /// cluster does not exist in it.
    public async Task<bool> RenameAsync(int clusterLocalId, string? name, CancellationToken cancellationToken)
    {
        // The selection is ensured first so that GetCurrentAsync has an epoch to resolve.
        await _modelStore.EnsureCurrentEpochSelectedAsync(cancellationToken);
        var model = await _modelStore.GetCurrentAsync(cancellationToken);
        if (model?.RunId is not { } epoch)
        {
            return false;
        }

        var exists = await _context.Clusters
            .AnyAsync(cluster => cluster.RunId == epoch && cluster.LocalId == clusterLocalId, cancellationToken);
        if (!exists)
        {
            return false;
        }

        var curation = await _context.ClusterNameCurations
            .FirstOrDefaultAsync(row => row.EpochRunId == epoch && row.ClusterLocalId == clusterLocalId, cancellationToken);
        // A whitespace-only name trims to empty and clears the label, like null.
        var trimmed = name?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            if (curation is not null)
            {
                _context.ClusterNameCurations.Remove(curation);
            }
        }
        else if (curation is null)
        {
            _context.ClusterNameCurations.Add(new ClusterNameCuration
            {
                EpochRunId = epoch,
                ClusterLocalId = clusterLocalId,
                Name = trimmed,
                IsOrphaned = false,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            curation.Name = trimmed;
            // Setting a name always marks the row as not orphaned.
            curation.IsOrphaned = false;
            curation.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// Curated names of clusters that vanished at the last republish
    /// (ClusterNameCuration rows where IsOrphaned — migration signal).
    public async Task<IReadOnlyList<ClusterOrphanDto>> GetOrphansAsync(CancellationToken cancellationToken)
    {
        // Unlike RenameAsync, this does not ensure a selection, so having no selected epoch yields
        // an empty list.
        var epoch = await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
        if (epoch is not { } selected)
        {
            return Array.Empty<ClusterOrphanDto>();
        }

        return await _context.ClusterNameCurations
            .Where(row => row.EpochRunId == selected && row.IsOrphaned)
            .OrderBy(row => row.Name)
            .Select(row => new ClusterOrphanDto(row.Name))
            .ToListAsync(cancellationToken);
    }

    /// swt-wu9: curation migration at republish. Saves the migrated rows itself.
    /// 1. every non-orphan curation of the previous epoch is recomputed (Jaccard over exact
    ///    text identity) against the new epoch;
    /// 2. its label is upserted onto the match;
    /// 3. clusters left without a match become orphans (name retained, IsOrphaned).
    /// Ambiguous / empty / unmatched previous clusters → orphaned, no fabricated mapping;
    /// two previous clusters competing for the same new cluster both become orphans.
    public async Task MigrateAsync(int previousEpochRunId, int newEpochRunId, CancellationToken cancellationToken)
    {
        var previous = await _context.ClusterNameCurations
            .Where(row => row.EpochRunId == previousEpochRunId)
            .ToListAsync(cancellationToken);
        // With no curations there is nothing to carry, and nothing is saved.
        if (previous.Count == 0)
        {
            return;
        }

        var curated = previous.Where(row => !row.IsOrphaned && row.ClusterLocalId.HasValue).ToList();
        // ToDictionary throws if two non-orphan rows of the previous epoch share a cluster id.
        var curatedLabels = curated.ToDictionary(row => row.ClusterLocalId!.Value, row => row.Name);
        var curatedOldIds = curatedLabels.Keys.ToHashSet();

        var oldTexts = await _context.ClusterEventTexts
            .Where(text => text.RunId == previousEpochRunId && curatedOldIds.Contains(text.ClusterLocalId))
            .Select(text => new { text.ClusterLocalId, text.Text, text.Count })
            .ToListAsync(cancellationToken);
        // Counts of the same text within one old cluster are summed, e.g. rows ("a", 3) and ("a",
        // 2) give "a" → 5.
        var oldSignatures = oldTexts.GroupBy(text => text.ClusterLocalId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyDictionary<string, int>)group
                    .GroupBy(text => text.Text)
                    .ToDictionary(inner => inner.Key, inner => inner.Sum(text => text.Count)));

        var newTexts = await _context.ClusterEventTexts
            .Where(text => text.RunId == newEpochRunId)
            .Select(text => new { text.Text, text.ClusterLocalId })
            .ToListAsync(cancellationToken);
        var newSignatures = new Dictionary<string, int>();
        foreach (var text in newTexts)
        {
            // The dictionary keeps one cluster per text, so when the same text appears under
            // several new clusters, the last row read replaces the earlier ones.
            newSignatures[text.Text] = text.ClusterLocalId; // one text belongs to one cluster
        }

        var results = ClusterNameMigrator.Compute(oldSignatures, newSignatures, curatedLabels);
        var resultByOldId = results.ToDictionary(result => result.OldClusterLocalId);

        // Rows with a null cluster id are excluded, so existing orphans never block a migrated
        // name.
        var existingInNewEpoch = (await _context.ClusterNameCurations
                .Where(row => row.EpochRunId == newEpochRunId && row.ClusterLocalId != null)
                .Select(row => row.ClusterLocalId!.Value)
                .ToListAsync(cancellationToken))
            .ToHashSet();

        // Every row written by one migration gets the same timestamp.
        var now = DateTime.UtcNow;
        foreach (var curation in previous)
        {
            int? target = null;
            // Orphans of the previous epoch, rows without a cluster id and clusters with no
            // migrator result all keep target null and are carried forward as orphans again.
            if (!curation.IsOrphaned
                && curation.ClusterLocalId is { } oldId
                && resultByOldId.TryGetValue(oldId, out var result))
            {
                target = result.NewClusterLocalId;
            }

            // HashSet.Add returns false both for a cluster already curated in the new epoch and
            // for a second previous curation mapped to the same target in this loop. Either way
            // the name is dropped here, not carried as an orphan.
            if (target is { } newId && !existingInNewEpoch.Add(newId))
            {
                continue; // collision: an operator curation of the new epoch wins
            }

            _context.ClusterNameCurations.Add(new ClusterNameCuration
            {
                EpochRunId = newEpochRunId,
                ClusterLocalId = target,
                Name = curation.Name,
                IsOrphaned = target is null,
                UpdatedAt = now
            });
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
