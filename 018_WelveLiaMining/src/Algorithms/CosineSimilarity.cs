/*
 * Computes cosine similarity between float vectors, accumulating in double. ComputeMatrix fills a
 * rows-by-columns table by calling Compute on every pair, so every pair must have equal lengths.
 */
namespace WelveLia.Mining.Algorithms;

public static class CosineSimilarity
{
    public static double Compute(ReadOnlySpan<float> vectorA, ReadOnlySpan<float> vectorB)
    {
        // Vectors of different lengths throw ArgumentException with a Russian message.
        if (vectorA.Length != vectorB.Length)
        {
            throw new ArgumentException($"Размерности векторов не совпадают: {vectorA.Length} vs {vectorB.Length}");
        }

        double dot = 0, normA = 0, normB = 0;

        for (int i = 0; i < vectorA.Length; i++)
        {
            dot += (double)vectorA[i] * vectorB[i];
            normA += (double)vectorA[i] * vectorA[i];
            normB += (double)vectorB[i] * vectorB[i];
        }

        var denominator = Math.Sqrt(normA) * Math.Sqrt(normB);

        // If either vector is all zeros, the result is 0 instead of a division by zero.
        return denominator == 0 ? 0 : dot / denominator;
    }

    public static double[,] ComputeMatrix(
        IReadOnlyList<float[]> rowVectors,
        IReadOnlyList<float[]> colVectors)
    {
        var result = new double[rowVectors.Count, colVectors.Count];

        for (int r = 0; r < rowVectors.Count; r++)
        {
            for (int c = 0; c < colVectors.Count; c++)
            {
                // A single pair with mismatched lengths makes the whole matrix call throw.
                result[r, c] = Compute(rowVectors[r], colVectors[c]);
            }
        }

        return result;
    }
}
