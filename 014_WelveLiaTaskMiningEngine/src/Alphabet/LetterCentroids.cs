using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>A centroid and radius of every alphabet letter.</summary>
/// <param name="Centroids">The mean of the member vectors per letter.</param>
/// <param name="Thresholds">
/// A radius in cosine distance from the centroid: a quantile of the distances of the member vectors.
/// </param>
public sealed record LetterCentroids(
    IReadOnlyDictionary<int, double[]> Centroids,
    IReadOnlyDictionary<int, double> Thresholds)
{
    /// <summary>
    /// Keeps zero vectors or a zero centroid from dividing by zero.
    /// </summary>
    private const double NormFloor = 1e-12;

    /// <summary>Rows whose letter needs a centroid: rows without a key, or whose key spans more than one letter.</summary>
    /// <param name="table">Alphabet table.</param>
    /// <returns>The rows that need a centroid.</returns>
    public static IReadOnlyList<AlphabetRow> CentroidRows(AlphabetTable table)
    {
        // A key whose rows carry several letters is a key that was split.
        Dictionary<string, HashSet<int>> lettersByKey = new(StringComparer.Ordinal);
        foreach (AlphabetRow row in table.Rows)
        {
            if (!lettersByKey.TryGetValue(row.LetterKey, out HashSet<int>? letters)) { letters = []; lettersByKey[row.LetterKey] = letters; }
            letters.Add(row.ClusterId);
        }
        // Rows without a key always need a centroid.
        return table.Rows.Where(row => row.LetterKey.Length == 0 || lettersByKey[row.LetterKey].Count > 1).ToList();
    }

    /// <summary>Centroids and threshold of every letter from the stored event vectors.</summary>
    public static async Task<LetterCentroids> ComputeAsync(
        IReadOnlyList<AlphabetRow> rows, IVectorStore store, CancellationToken cancellationToken, double quantile = 0.95)
    {
        // Rows labelled -1 have no letter, and the store is not read when no hashes remain.
        List<string> hashes = rows.Where(row => row.ClusterId != -1)
            .Select(row => row.UniqueHash).Distinct(StringComparer.Ordinal).ToList();
        IReadOnlyDictionary<string, float[]> vectors = hashes.Count == 0
            ? new Dictionary<string, float[]>(StringComparer.Ordinal)
            : await VectorReads.RequireAsync(store, hashes, cancellationToken);
        return Compute(rows, vectors, cancellationToken, quantile);
    }

    /// <summary>Centroids and threshold of every letter from loaded vectors.</summary>
    /// <param name="rows">Alphabet table rows.</param>
    /// <param name="vectorByHash">Event vectors; an event of a letter without a vector is an error.</param>
    /// <param name="quantile">Target quantile of the cosine distances to the centroid.</param>
    /// <returns>The centroid and threshold of every letter.</returns>
    public static LetterCentroids Compute(
        IReadOnlyList<AlphabetRow> rows,
        IReadOnlyDictionary<string, float[]> vectorByHash,
        CancellationToken cancellationToken,
        double quantile = 0.95)
    {
        Dictionary<int, double[]> centroids = [];
        Dictionary<int, double> thresholds = [];
        // Groups come from GroupBy and are never empty, so members[0] exists.
        foreach (var group in rows.Where(row => row.ClusterId != -1).GroupBy(row => row.ClusterId).OrderBy(group => group.Key))
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<float[]> members = group.Select(row =>
                vectorByHash.TryGetValue(row.UniqueHash, out float[]? vector)
                    ? vector
                    : throw new InvalidOperationException($"в сторе нет вектора события {row.UniqueHash} буквы {group.Key}")).ToList();
            // The dimension is taken from the first member, and every vector is expected to have
            // that length.
            double[] centroid = new double[members[0].Length];
            foreach (float[] vector in members) for (int d = 0; d < centroid.Length; d++) centroid[d] += vector[d];
            for (int d = 0; d < centroid.Length; d++) centroid[d] /= members.Count;
            double centroidNorm = Math.Max(Norm(centroid), NormFloor);

            double[] distances = new double[members.Count];
            for (int i = 0; i < members.Count; i++)
            {
                float[] vector = members[i];
                double dot = 0, vectorSquared = 0;
                for (int d = 0; d < centroid.Length; d++) { dot += vector[d] * centroid[d]; vectorSquared += (double)vector[d] * vector[d]; }
                // Cosine distance 1 - cos lies in [0, 2]; 0 means the vector points the same way
                // as the centroid.
                distances[i] = 1.0 - dot / Math.Max(Math.Sqrt(vectorSquared) * centroidNorm, NormFloor);
            }
            centroids[group.Key] = centroid;
            thresholds[group.Key] = Quantile(distances, quantile);
        }
        return new LetterCentroids(centroids, thresholds);
    }

    /// <summary>Quantile by a linear shift between the closest values.</summary>
    public static double Quantile(IReadOnlyList<double> values, double quantile)
    {
        double[] sorted = [.. values.Order()];
        // For example, [0.1, 0.2, 0.4] at 0.75 gives position 1.5 and the result 0.3; quantile 1
        // gives the maximum because upper is clamped. An empty list throws.
        double position = quantile * (sorted.Length - 1);
        int lower = (int)Math.Floor(position);
        int upper = Math.Min(lower + 1, sorted.Length - 1);
        double fraction = position - lower;
        double low = sorted[lower], high = sorted[upper], step = high - low;
        // Both branches equal low + step * fraction; each is worked out from the nearer of the two
        // values.
        return fraction < 0.5 ? low + step * fraction : high - step * (1 - fraction);
    }

    private static double Norm(double[] vector)
    {
        double sum = 0; foreach (double value in vector) sum += value * value;
        return Math.Sqrt(sum);
    }
}
