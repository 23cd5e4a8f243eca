namespace WelveLia.TaskMining.Engine.Vectors;

/// <summary>
/// Persistence for embedding vectors, keyed by the engine's text hash.
/// </summary>
public interface IVectorStore
{
    /// <summary>
    /// Returns the subset of <paramref name="hashes"/> that have a vector.
    /// </summary>
    Task<IReadOnlySet<string>> FindStoredAsync(
        IReadOnlyCollection<string> hashes,
        CancellationToken cancellationToken);

    /// <returns>
    /// The dimensionality of the stored vectors, or <c>null</c> when the
    /// store holds none.
    /// </returns>
    Task<int?> StoredDimensionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reads the vectors stored under <paramref name="hashes"/>.
    /// </summary>
    Task<IReadOnlyDictionary<string, float[]>> ReadAsync(
        IReadOnlyCollection<string> hashes,
        CancellationToken cancellationToken);

    /// <summary>
    /// Appends hash/vector pairs to the store.
    /// </summary>
    Task AppendAsync(
        IReadOnlyList<string> hashes,
        IReadOnlyList<float[]> vectors,
        CancellationToken cancellationToken);

    /// <summary>
    /// Afterwards the store holds only <paramref name="hashes"/>' vectors.
    /// </summary>
    Task RetainOnlyAsync(
        IReadOnlyCollection<string> hashes,
        CancellationToken cancellationToken);

    /// <summary>
    /// Empties the store.
    /// </summary>
    Task ForgetModelAsync(CancellationToken cancellationToken);
}
