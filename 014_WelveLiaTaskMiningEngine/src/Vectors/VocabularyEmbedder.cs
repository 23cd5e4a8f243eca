using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Vectors;

/// <summary>Makes sure the store holds a vector for every vocabulary event: only the texts it lacks go to the embedder, in batches.</summary>
internal static class VocabularyEmbedder
{
    public static async Task<EmbeddingSummary> EnsureVectorsAsync(
        Vocabulary vocabulary,
        IVectorStore store,
        IEmbeddingGenerator<string, Embedding<float>> embedder,
        int batchSize,
        CancellationToken cancellationToken)
    {
        var hashes = Enumerable.Range(0, vocabulary.UniqueHash.Count).Select(index => vocabulary.UniqueHash[index]).ToList();
        var stored = await store.FindStoredAsync(hashes, cancellationToken);
        var missing = Enumerable.Range(0, hashes.Count).Where(index => !stored.Contains(hashes[index])).ToList();
        foreach (var batch in missing.Chunk(batchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var embeddings = await embedder.GenerateAsync(
                batch.Select(index => vocabulary.EventText[index]), cancellationToken: cancellationToken);
            await store.AppendAsync(
                batch.Select(index => hashes[index]).ToList(),
                embeddings.Select(embedding => embedding.Vector.ToArray()).ToList(),
                cancellationToken);
        }
        var dimension = await store.StoredDimensionAsync(cancellationToken) ?? 0;
        return new EmbeddingSummary(hashes.Count - missing.Count, missing.Count, dimension);
    }
}
