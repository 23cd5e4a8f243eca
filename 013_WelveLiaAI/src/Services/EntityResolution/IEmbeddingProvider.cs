/*
 * Turns text into float-vector embeddings, either one string at a time or as a batch that returns
 * a list of vectors.
 */
namespace WelveLia.AI.Services.EntityResolution;

public interface IEmbeddingProvider
{
    Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<float[]>> EmbedBatchAsync(IEnumerable<string> texts, CancellationToken cancellationToken = default);
}
