/*
 * Stores, per epoch run, a map from text hash to cluster local id in the HashCache table through
 * EF Core. LoadAsync reads every row of one run into a dictionary. PersistNewAsync adds only
 * hashes that run does not already have, so existing mappings are never overwritten.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Orchestration;

public class HashCacheStore
{
    private readonly TaskMiningDbContext _context;

    public HashCacheStore(TaskMiningDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyDictionary<string, int>> LoadAsync(
        int epochRunId,
        CancellationToken cancellationToken)
    {
        // ToDictionaryAsync throws if one run holds two rows with the same hash.
        return await _context.HashCache
            .Where(row => row.RunId == epochRunId)
            .ToDictionaryAsync(row => row.Hash, row => row.ClusterLocalId, cancellationToken);
    }

    public async Task PersistNewAsync(
        int epochRunId,
        IReadOnlyDictionary<string, int> entries,
        CancellationToken cancellationToken)
    {
        // Empty input skips both the query and the save.
        if (entries.Count == 0)
        {
            return;
        }

        // Hashes already stored for the run are read once into a set; an entry whose hash is
        // present keeps its old cluster id.
        var existing = (await _context.HashCache
                .Where(row => row.RunId == epochRunId)
                .Select(row => row.Hash)
                .ToListAsync(cancellationToken))
            .ToHashSet();

        foreach (var (hash, localId) in entries)
        {
            if (existing.Add(hash))
            {
                _context.HashCache.Add(new ClusterHashCacheRecord
                {
                    RunId = epochRunId,
                    Hash = hash,
                    ClusterLocalId = localId,
                });
            }
        }

        // All new rows go in one SaveChanges; it still runs when every hash already existed.
        await _context.SaveChangesAsync(cancellationToken);
    }
}
