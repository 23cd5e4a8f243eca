namespace Embeddings.Models;

/// <summary>
/// Mutable struct: changing a copy taken from a result list does not update the list.
/// </summary>
[Serializable]
public struct VectorDBQueryResult
{
    public Guid ID;
    public string Query;

    /// <summary>
    /// Dice como de parecido son los vectores
    /// </summary>
    public double Similarity;
    
    public string Content;
    public VectorEmbeddings Embeddings;
}
