/*
 * Turns a list of vectors into shorter unit vectors by principal component analysis. Every input
 * is first scaled to unit length. If the requested dimension is at least 1 and below the input
 * width, the mean and covariance come from a sample chosen with a fixed seed. The covariance's
 * leading eigenvectors, with their signs fixed, become the components. Every centered vector is
 * then projected onto those components and scaled back to unit length, so equal inputs give equal
 * outputs.
 */
using System.Threading;
using MathNet.Numerics.LinearAlgebra;
using System.Numerics.Tensors;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

/// <summary>
/// Reduces unit vectors to their leading principal subspace.
/// </summary>
internal static class PrincipalSubspace
{
    /// <summary>
    /// Centered rows are staged in per-coordinate buffers of this many entries, so buffer memory is
    /// width × 1024 doubles however large the sample is.
    /// </summary>
    private const int CovarianceChunkRows = 1024;
    private const int VectorsPerProjectionChunk = 256;

    public static IReadOnlyList<float[]> Reduce(
        IReadOnlyList<float[]> vectors,
        int dimension,
        int sampleSize,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        // The cancellation token is honoured throughout, while a parallelism bound below 1 is
        // rejected before any work starts.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDegreeOfParallelism, 1);

        var normalized = UnitVectors.NormalizedAll(vectors, cancellationToken);
        if (normalized.Count is 0)
        {
            return normalized;
        }

        int originalDimension = normalized[0].Length;
        // A dimension of 0 or less, or one not smaller than the width (for example 384 of 384),
        // returns the unit vectors unreduced.
        if (dimension <= 0 || dimension >= originalDimension)
        {
            return normalized;
        }

        int[] sample = Sample(normalized.Count, sampleSize);
        float[] mean = Mean(normalized, sample, originalDimension);
        Matrix<double> covariance = Covariance(
            normalized,
            sample,
            mean,
            maxDegreeOfParallelism,
            cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        // The eigenvector decomposition runs in one uninterrupted call, so the token is checked
        // once just before it.
        float[][] components = LeadingEigenvectors(covariance, dimension);
        return Project(normalized, mean, components, maxDegreeOfParallelism, cancellationToken);
    }

    private static int[] Sample(int count, int sampleSize)
    {
        var indices = new int[count];
        for (int index = 0; index < count; index++)
        {
            indices[index] = index;
        }

        // Zero, a negative size, or a size of at least count selects every index in ascending
        // order.
        if (sampleSize <= 0 || sampleSize >= count)
        {
            return indices;
        }

        // A partial Fisher–Yates shuffle with seed 0: for count 5 and sampleSize 2, only positions
        // 0 and 1 are swapped, and they are the indices returned.
        var random = new Random(0);
        for (int index = 0; index < sampleSize; index++)
        {
            int swap = random.Next(index, count);
            (indices[index], indices[swap]) = (indices[swap], indices[index]);
        }

        return indices[..sampleSize];
    }

    private static float[] Mean(IReadOnlyList<float[]> vectors, int[] sample, int length)
    {
        var sums = new double[length];
        foreach (int index in sample)
        {
            float[] vector = vectors[index];
            for (int coordinate = 0; coordinate < length; coordinate++)
            {
                sums[coordinate] += vector[coordinate];
            }
        }

        var mean = new float[length];
        for (int coordinate = 0; coordinate < length; coordinate++)
        {
            // Dividing by sample.Length is safe because the sample holds at least one index when
            // the list is not empty.
            mean[coordinate] = (float)(sums[coordinate] / sample.Length);
        }

        return mean;
    }

    private static Matrix<double> Covariance(
        IReadOnlyList<float[]> vectors,
        int[] sample,
        float[] mean,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        int length = mean.Length;
        // The matrix holds unscaled sums of products and is never divided by the sample count,
        // which leaves the eigenvectors and their ranking unchanged.
        var scatter = new double[length, length];

        // One centered column per coordinate: contiguous, SIMD-reducible with a vector
        // dot product, and without a double-rounding of every centered coordinate.
        var columns = new double[length][];
        for (int coordinate = 0; coordinate < length; coordinate++)
        {
            columns[coordinate] = new double[CovarianceChunkRows];
        }

        for (int chunkStart = 0; chunkStart < sample.Length; chunkStart += CovarianceChunkRows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The last chunk may be partial: 2500 samples give chunks of 1024, 1024 and 452 rows.
            int rows = Math.Min(CovarianceChunkRows, sample.Length - chunkStart);
            for (int row = 0; row < rows; row++)
            {
                float[] vector = vectors[sample[chunkStart + row]];
                for (int coordinate = 0; coordinate < length; coordinate++)
                {
                    // Slots past rows keep stale values from the previous chunk, and the spans
                    // below cut them off.
                    columns[coordinate][row] = (double)vector[coordinate] - mean[coordinate];
                }
            }

            // Disjoint rows, so the partition is deterministic.
            BoundedParallel.ForChunks(length, 1, maxDegreeOfParallelism, cancellationToken, (first, end) =>
            {
                for (int left = first; left < end; left++)
                {
                    var leftColumn = columns[left].AsSpan(0, rows);
                    // Only the upper triangle (right ≥ left) is accumulated, and each left row
                    // belongs to one chunk, so no two workers write the same cell.
                    for (int right = left; right < length; right++)
                    {
                        scatter[left, right] += TensorPrimitives.Dot(
                            (ReadOnlySpan<double>)leftColumn,
                            columns[right].AsSpan(0, rows));
                    }
                }
            });
        }

        // The lower triangle is filled in from the upper one afterwards, so the matrix is exactly
        // symmetric.
        for (int left = 0; left < length; left++)
        {
            for (int right = 0; right < left; right++)
            {
                scatter[left, right] = scatter[right, left];
            }
        }

        return Matrix<double>.Build.DenseOfArray(scatter);
    }

    private static float[][] LeadingEigenvectors(Matrix<double> covariance, int dimension)
    {
        var decomposition = covariance.Evd(Symmetricity.Symmetric);
        var eigenValues = decomposition.EigenValues;
        Matrix<double> eigenVectors = decomposition.EigenVectors;

        // The sort is stable, so eigenvalues that tie keep their ascending index order.
        int[] order = Enumerable.Range(0, eigenValues.Count)
            .OrderByDescending(index => eigenValues[index].Real)
            .Take(dimension)
            .ToArray();

        int length = covariance.RowCount;
        var components = new float[order.Length][];
        for (int component = 0; component < order.Length; component++)
        {
            int column = order[component];

            // The sign of an eigenvector is arbitrary; flip it so the coordinate
            // of largest magnitude is positive and the projection is stable.
            double largest = 0;
            for (int row = 0; row < length; row++)
            {
                // The strict comparison keeps the first coordinate when two have the same
                // magnitude.
                if (Math.Abs(eigenVectors[row, column]) > Math.Abs(largest))
                {
                    largest = eigenVectors[row, column];
                }
            }

            // For example, a column (0.2, −0.9, 0.3) has largest −0.9 and becomes (−0.2, 0.9,
            // −0.3).
            double sign = largest < 0 ? -1d : 1d;
            var vector = new float[length];
            for (int row = 0; row < length; row++)
            {
                vector[row] = (float)(sign * eigenVectors[row, column]);
            }

            components[component] = vector;
        }

        return components;
    }

    private static IReadOnlyList<float[]> Project(
        IReadOnlyList<float[]> vectors,
        float[] mean,
        float[][] components,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        var result = new float[vectors.Count][];
        BoundedParallel.ForChunks(vectors.Count, VectorsPerProjectionChunk, maxDegreeOfParallelism, cancellationToken,
            (start, end) =>
            {
                // Scratch buffers are allocated per chunk and reused for every vector within it.
                var centered = new float[mean.Length];
                var projected = new double[components.Length];
                for (int index = start; index < end; index++)
                {
                    TensorPrimitives.Subtract(vectors[index], mean, centered);
                    for (int component = 0; component < components.Length; component++)
                    {
                        projected[component] = TensorPrimitives.Dot(
                            (ReadOnlySpan<float>)centered,
                            (ReadOnlySpan<float>)components[component]);
                    }

                    // Each output has the reduced dimension and unit length, and a near-zero
                    // projection is divided by the MinNorm floor instead of zero.
                    UnitVectors.NormalizeInPlace(projected);

                    // A fresh array is needed because the result keeps it, while projected is
                    // overwritten for the next vector.
                    var output = new float[components.Length];
                    for (int component = 0; component < components.Length; component++)
                    {
                        output[component] = (float)projected[component];
                    }

                    result[index] = output;
                }
            });

        return result;
    }
}
