using Embeddings.Models;

namespace Embeddings;

/// <summary>
/// This interface extends IDisposable, so clients must be disposed after use.
/// </summary>
public interface IVectorDBClient : IDisposable
{
    /// <summary>
    /// Divide el texto en una coleccón de varios elementos para guardarlos en la ddbb
    /// </summary>
    /// <param name="chunkSize">Cuantas palabras usará cada elemento de la ddbb</param>
    Task AddDocument(string textDocument, int chunkSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// AddDocument returns no identifier, so this Guid must be obtained elsewhere.
    /// </summary>
    Task DeleteDocument(Guid documentID, CancellationToken cancellationToken = default);

    Task<List<VectorDBQueryResult>> Query(string queryText, int results, CancellationToken cancellationToken = default);
}
