namespace WelveLia.TaskMining.Engine.Vectors;

/// <summary>Reads from the vector store that must find every requested vector.</summary>
internal static class VectorReads
{
    /// <exception cref="InvalidOperationException">The store has no vector for some hash.</exception>
    public static async Task<IReadOnlyDictionary<string, float[]>> RequireAsync(
        IVectorStore store, IReadOnlyCollection<string> hashes, CancellationToken cancellationToken)
    {
        var found = await store.ReadAsync(hashes, cancellationToken);
        var missing = hashes.Where(hash => !found.ContainsKey(hash)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException($"в сторе нет векторов {missing.Count} событий, например {missing[0]}");
        return found;
    }
}
