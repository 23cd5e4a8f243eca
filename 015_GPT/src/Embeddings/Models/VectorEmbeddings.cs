/*
 * Embedding vector stored directly as a list of doubles.
 */
namespace Embeddings.Models;

[Serializable]
public class VectorEmbeddings : List<double>
{
    public VectorEmbeddings() { }

    public VectorEmbeddings(List<double> list) => AddRange(list);
}
