using WelveLia.AI.Models;

namespace WelveLia.AI.Services.EntityResolution;

// Implementations map (BusinessProcessId, Kind, SourceId?) -> one cached embedding per text. A given
// (BusinessProcessId, SourceId) belongs to exactly one Kind, so the resolver's People and Systems
// resolutions never collide on SourceId even though each currently only ever registers its own source.
// BusinessProcessId comes from the caller (EnrichmentJobProcessor already has the job's
// BusinessProcessId) rather than being inferred from SourceId, so the cache stays tenant-scoped
// even if two businesses ever share a source entity's Guid.
public interface IEntityEmbeddingCache
{
    /// <summary>
    /// A null businessProcessId drops the tenant scope described above, so pass it whenever it is
    /// known. sourceIds is optional.
    /// </summary>
    Task<IReadOnlyList<float[]>> GetOrCreateEmbeddingsAsync(
        IReadOnlyList<string> texts,
        EntityEmbeddingKind kind,
        Guid? businessProcessId = null,
        IReadOnlyList<Guid>? sourceIds = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalidation works by source id or by whole business process. No call removes a single
    /// text's embedding.
    /// </summary>
    Task InvalidateBySourceIdAsync(Guid sourceId, CancellationToken cancellationToken = default);

    Task InvalidateByBusinessProcessIdAsync(Guid businessProcessId, CancellationToken cancellationToken = default);
}
