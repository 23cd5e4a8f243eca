/*
 * Exposes the embedding provider from the Interfases namespace under the entity-resolution
 * IEmbeddingProvider interface. Single and batch calls are forwarded with their text and
 * cancellation token unchanged.
 */
namespace WelveLia.Infrastructure.Ai.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.AI.Services.EntityResolution;

internal sealed class EmbeddingProviderAdapter : IEmbeddingProvider
{
    /// <summary>
    /// Two interfaces share this name; the qualified one is the wrapped implementation.
    /// </summary>
    private readonly Interfases.IEmbeddingProvider _inner;

    public EmbeddingProviderAdapter(Interfases.IEmbeddingProvider inner)
    {
        _inner = inner;
    }

    public Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
        => _inner.EmbedAsync(text, cancellationToken);

    public Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        CancellationToken cancellationToken = default)
        => _inner.EmbedBatchAsync(texts, cancellationToken);
}
