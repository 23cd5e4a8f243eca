/*
 * Produces float embedding vectors for one text or for a batch of texts. The batch result comes
 * back as a read-only list.
 */
namespace WelveLia.Infrastructure.Ai.Interfases
{
    public interface IEmbeddingProvider
    {
        Task<float[]> EmbedAsync(string text, CancellationToken ct = default);
        Task<IReadOnlyList<float[]>> EmbedBatchAsync(IEnumerable<string> texts, CancellationToken ct = default);
    }
}
