using WelveLia.AI.Models;

namespace WelveLia.AI.Infrastructure;

/// <summary>Vector and hybrid search over the "ai" documentation fragments (pgvector).</summary>
public interface IVectorStoreService
{
    Task<IEnumerable<(DocFragmentRecord record, double distance)>> VectorSearchAsync(ReadOnlyMemory<float> embedding, int limit = 20, Guid? filterDocumentId = null, string? filterLang = null, CancellationToken ct = default);
    Task UpsertAsync(IEnumerable<DocFragmentRecord> records, CancellationToken ct = default);
    Task<DocFragmentRecord?> GetAsync(Guid id, CancellationToken ct = default);
    Task DeleteByDocumentIdAsync(Guid documentId, CancellationToken ct = default);
    Task<IndexedFileMetadata?> GetFileMetadataAsync(string filePath, CancellationToken ct = default);
    Task UpsertFileMetadataAsync(IndexedFileMetadata metadata, CancellationToken ct = default);
    Task DeleteByFilePathAsync(string filePath, CancellationToken ct = default);
    Task<IEnumerable<(DocFragmentRecord record, double score, double ftRank, double semRank)>> HybridSearchAsync(string queryText, ReadOnlyMemory<float> queryEmbedding, int limit = 20, Guid? filterDocumentId = null, string? filterLang = null, float ftWeight = 1.0f, float semanticWeight = 1.0f, CancellationToken ct = default);
}
