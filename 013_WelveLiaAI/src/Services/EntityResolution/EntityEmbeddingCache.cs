/*
 * Returns one embedding per input text, reusing vectors already stored in the database and
 * computing only the absent ones through the embedding provider before saving them. Lookups are
 * keyed on a SHA-256 hash of the trimmed, lowercased text together with kind and business process,
 * so texts that differ only in case or outer whitespace share one vector. The two invalidation
 * methods delete stored rows directly, by source id or by business process.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Pgvector;
using WelveLia.AI.Models;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.EntityResolution;

public sealed class EntityEmbeddingCache : IEntityEmbeddingCache
{
    private readonly AiDbContext _dbContext;
    private readonly IEmbeddingProvider _embeddingProvider;

    public EntityEmbeddingCache(AiDbContext dbContext, IEmbeddingProvider embeddingProvider)
    {
        _dbContext = dbContext;
        _embeddingProvider = embeddingProvider;
    }

    public async Task<IReadOnlyList<float[]>> GetOrCreateEmbeddingsAsync(
        IReadOnlyList<string> texts, EntityEmbeddingKind kind, Guid? businessProcessId = null,
        IReadOnlyList<Guid>? sourceIds = null, CancellationToken cancellationToken = default)
    {
        if (texts.Count == 0)
            return [];

        // Hashes stay index-aligned with texts, and the result is rebuilt from them at the end, so
        // the output matches the input in order and length, duplicates included.
        var hashes = texts.Select(ComputeHash).ToList();
        var existing = await _dbContext.EntityEmbeddings
            .Where(embedding => hashes.Contains(embedding.TextHash) && embedding.Kind == kind
                                && embedding.BusinessProcessId == businessProcessId)
            .ToDictionaryAsync(embedding => embedding.TextHash, embedding => embedding.Embedding, cancellationToken);

        var missingIndices = new List<int>();
        // Seeded with the stored hashes so that it filters out both already-stored texts and
        // repeats within this batch; e.g. texts ["A", " a", "b"] with nothing stored give
        // missingIndices [0, 2], because " a" hashes the same as "A".
        var seenMissingHashes = new HashSet<string>(existing.Keys);
        for (var i = 0; i < texts.Count; i++)
        {
            if (seenMissingHashes.Add(hashes[i]))
                missingIndices.Add(i);
        }

        if (missingIndices.Count > 0)
        {
            var missingTexts = missingIndices.Select(index => texts[index]);
            // The provider result is read by position, so entry i must belong to the text at
            // missingIndices[i].
            var missingEmbeddings = await _embeddingProvider.EmbedBatchAsync(missingTexts, cancellationToken);

            for (var i = 0; i < missingIndices.Count; i++)
            {
                var sourceIndex = missingIndices[i];
                var textHash = hashes[sourceIndex];
                var vector = new Vector(missingEmbeddings[i]);
                // Put into the dictionary at once, so the final lookup finds this hash even when
                // the save below fails and is recovered.
                existing[textHash] = vector;
                // SourceId is taken from sourceIds at the same index as the text, and is null when
                // that list is absent or too short.
                _dbContext.EntityEmbeddings.Add(new EntityEmbedding
                {
                    Id = Guid.NewGuid(),
                    Text = texts[sourceIndex],
                    TextHash = textHash,
                    Kind = kind,
                    SourceId = sourceIds is not null && sourceIndex < sourceIds.Count ? sourceIds[sourceIndex] : null,
                    BusinessProcessId = businessProcessId,
                    Embedding = vector,
                });
            }

            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                // Конкурирующий параллельный запрос мог вставить embedding с тем же content hash: сбрасываем трекер,
                // подтягиваем то, что уже в БД, и дополняем им результат.
                _dbContext.ChangeTracker.Clear();
                // Stored vectors replace freshly computed ones for the same hash, so callers get
                // what is persisted; hashes not found in the database keep their computed vector
                // for this call only.
                var stored = await _dbContext.EntityEmbeddings
                    .Where(embedding => hashes.Contains(embedding.TextHash) && embedding.Kind == kind
                                        && embedding.BusinessProcessId == businessProcessId)
                    .ToDictionaryAsync(embedding => embedding.TextHash, embedding => embedding.Embedding, cancellationToken);
                foreach (var (storedHash, storedVector) in stored)
                    existing[storedHash] = storedVector;
            }
        }

        // Every hash is present by now, either loaded, computed or reloaded, so the indexer finds
        // each key.
        return hashes.Select(hash => VectorToFloatArray(existing[hash])).ToList();
    }

    public async Task InvalidateBySourceIdAsync(Guid sourceId, CancellationToken cancellationToken = default)
    {
        // ExecuteDelete сразу выполняет DELETE в БД; SaveChanges/ChangeTracker в этот путь не вовлечены.
        await _dbContext.EntityEmbeddings
            .Where(embedding => embedding.SourceId == sourceId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    public async Task InvalidateByBusinessProcessIdAsync(Guid businessProcessId, CancellationToken cancellationToken = default)
    {
        await _dbContext.EntityEmbeddings
            .Where(embedding => embedding.BusinessProcessId == businessProcessId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    internal static string ComputeHash(string text)
    {
        // Normalization defines cache identity: " Foo " and "foo" produce the same lowercase hex
        // key.
        var normalized = text.Trim().ToLowerInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private static float[] VectorToFloatArray(Vector vector) => vector.ToArray();
}
