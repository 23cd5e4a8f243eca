using Embeddings.Models;

namespace Embeddings;

/// <summary>
/// A bare null argument is ambiguous between the two GetEmbeddings overloads and fails to compile.
/// </summary>
public interface IEmbeddingEngine
{
    /// <summary>
    /// Obtien el embebido de un texto dado
    /// </summary>
    Task<VectorEmbeddings> GetEmbeddings(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtiene los embeds de una colección de strings
    /// </summary>
    Task<List<VectorEmbeddings>> GetEmbeddings(List<string> list, CancellationToken cancellationToken = default);

}
