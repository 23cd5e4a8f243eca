using System.Threading;
using WelveLia.TaskMining.Engine.Preprocessing;
using System.Numerics.Tensors;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

/// <summary>
/// Weighted mini-batch k-means (Sculley, WWW 2010) over unit vectors.
/// </summary>
/// <remarks>
/// With equal weights every decision here reduces to the standard algorithm of
/// scikit-learn's <c>MiniBatchKMeans</c>; the occurrence weight is the only extension.
/// </remarks>
internal static class WeightedMiniBatchKMeans
{
    private const int MaxBatchSize = 4096;
    private const int InitSampleBatches = 3;
    private const int Epochs = 30;
    private const int MaxNoImprovement = 10;
    private const int StepCancellationStride = 16;
    private const int PointsPerChunk = 256;

    private sealed record FitContext(
        IReadOnlyList<float[]> Points,
        IReadOnlyList<double> Weights,
        float[] SquaredNorms,
        Centers Centers,
        int BatchSize,
        int MaxDegreeOfParallelism,
        CancellationToken CancellationToken);

    /// <param name="maxDegreeOfParallelism">
    /// Bounds intra-entity parallelism so the worker's job-level fan-out is not
    /// multiplied past the processor count. Parallelism only distributes independent
    /// point-center distances over disjoint ranges, so the result is identical to a
    /// serial run.
    /// </param>
    /// <returns>The cluster assigned to each point, indexed with <paramref name="points"/>.</returns>
    public static int[] Fit(
        IReadOnlyList<float[]> points,
        IReadOnlyList<double> weights,
        int clusters,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        if (points.Count != weights.Count)
        {
            throw new ArgumentException($"Points ({points.Count}) and weights ({weights.Count}) differ in count.");
        }

        ArgumentOutOfRangeException.ThrowIfLessThan(clusters, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDegreeOfParallelism, 1);

        cancellationToken.ThrowIfCancellationRequested();

        int count = points.Count;
        if (count is 0)
        {
            return [];
        }

        int dimension = points[0].Length;
        var squaredNorms = new float[count];
        for (int index = 0; index < count; index++)
        {
            if (points[index].Length != dimension)
            {
                throw new ArgumentException($"Point {index} has length {points[index].Length}, expected {dimension}.");
            }

            // Points never change, so their squared norms are computed once and reused by every
            // distance.
            squaredNorms[index] = TensorPrimitives.Dot(points[index], points[index]);
        }

        var fit = new FitContext(points, weights, squaredNorms, new Centers(clusters, dimension),
            Math.Min(MaxBatchSize, count), maxDegreeOfParallelism, cancellationToken);

        // Seed 0 makes the seeding and the batch draws, and with them the labels, the same on
        // every run.
        var random = new Random(0);
        InitializePlusPlus(fit, random);
        RunMiniBatches(fit, random);

        var labels = new int[count];
        // The final labels come from the final centers, not from the labels of any mini-batch.
        BoundedParallel.ForChunks(count, PointsPerChunk, maxDegreeOfParallelism, cancellationToken, (start, end) =>
        {
            for (int index = start; index < end; index++)
            {
                labels[index] = fit.Centers.Nearest(points[index], out _);
            }
        });

        return labels;
    }

    /// <summary>
    /// D^2 weighting: each subsequent center is drawn with probability proportional to
    /// its weight times its squared distance to the nearest chosen center, which
    /// spreads the initial centers and is far more robust than uniform seeding.
    /// </summary>
    /// <remarks>
    /// From <c>k-means++: The Advantages of Careful Seeding</c> (Arthur and Vassilvitskii,
    /// SODA 2007). Drawing one candidate per step is accurate but linear in the number
    /// of clusters with a constant number of passes each, so this follows scikit-learn's
    /// <c>kmeans_plusplus</c>: several candidates are drawn and only the one reducing the
    /// potential most is kept. The trials are evaluated in a single pass over the sample.
    /// </remarks>
    private static void InitializePlusPlus(FitContext fit, Random random)
    {
        IReadOnlyList<float[]> points = fit.Points;
        Centers centers = fit.Centers;
        int[] sample = Sample(points.Count, Math.Min(points.Count, InitSampleBatches * fit.BatchSize), random);
        int sampleSize = sample.Length;

        var weights = new double[sampleSize];
        for (int index = 0; index < sampleSize; index++)
        {
            weights[index] = fit.Weights[sample[index]];
        }

        // trials = 2 + floor(ln k). For 20 clusters, ln 20 is about 3.0, which gives 4 trials.
        int trials = 2 + (int)Math.Log(centers.Count);
        var cumulative = new double[sampleSize];
        CumulativeSum(weights, cumulative);
        // The first center is drawn by weight alone. If the total weight is zero the value is 0,
        // and the first sampled point is taken.
        int first = SearchSorted(cumulative, random.NextDouble() * cumulative[sampleSize - 1]);
        centers.Set(0, points[sample[first]]);

        var closest = new double[sampleSize];
        // Infinity makes the element-wise minimum keep the raw distances to the first center.
        Array.Fill(closest, double.PositiveInfinity);
        var candidates = new[] { sample[first] };
        var candidateDistances = new[] { new double[sampleSize] };
        DistancesTo(fit, sample, candidates, closest, candidateDistances);
        Array.Copy(candidateDistances[0], closest, sampleSize);
        double potential = WeightedSum(weights, closest);

        var trialDistances = new double[trials][];
        for (int trial = 0; trial < trials; trial++)
        {
            trialDistances[trial] = new double[sampleSize];
        }

        var trialCandidates = new int[trials];
        var sampleDistances = new double[sampleSize];
        for (int next = 1; next < centers.Count; next++)
        {
            if (next % StepCancellationStride is 0)
            {
                fit.CancellationToken.ThrowIfCancellationRequested();
            }

            for (int index = 0; index < sampleSize; index++)
            {
                sampleDistances[index] = weights[index] * closest[index];
            }

            CumulativeSum(sampleDistances, cumulative);
            for (int trial = 0; trial < trials; trial++)
            {
                // potential is summed in the same order as the last cumulative entry, so the draw
                // spans exactly the range of weight times distance. Points that are already chosen
                // have zero width.
                trialCandidates[trial] = sample[SearchSorted(cumulative, random.NextDouble() * potential)];
            }

            // Each trial row is already taken element-wise against the current closest distances,
            // so it holds the nearest distances as if that candidate were added.
            DistancesTo(fit, sample, trialCandidates, closest, trialDistances);

            int best = 0;
            double bestPotential = double.PositiveInfinity;
            for (int trial = 0; trial < trials; trial++)
            {
                double trialPotential = WeightedSum(weights, trialDistances[trial]);
                if (trialPotential < bestPotential)
                {
                    bestPotential = trialPotential;
                    best = trial;
                }
            }

            // The comparison is strict, so on equal potentials the earliest trial wins. Its
            // distances become the new closest.
            potential = bestPotential;
            Array.Copy(trialDistances[best], closest, sampleSize);
            centers.Set(next, points[trialCandidates[best]]);
        }
    }

    /// <summary>Squared distances from each sampled point to each candidate center.</summary>
    private static void DistancesTo(FitContext fit, int[] sample, int[] candidates, double[] closest, double[][] result)
    {
        IReadOnlyList<float[]> points = fit.Points;
        float[] squaredNorms = fit.SquaredNorms;

        // Disjoint sample ranges, so the partition is deterministic.
        BoundedParallel.ForChunks(sample.Length, PointsPerChunk, fit.MaxDegreeOfParallelism, fit.CancellationToken,
            (start, end) =>
            {
                for (int index = start; index < end; index++)
                {
                    int point = sample[index];
                    ReadOnlySpan<float> vector = points[point];
                    for (int candidate = 0; candidate < candidates.Length; candidate++)
                    {
                        int center = candidates[candidate];
                        // The norm expansion can go slightly negative through rounding. It is
                        // clamped so that distances, and the draw weights built from them, stay
                        // non-negative.
                        double distance = Math.Max(
                            0,
                            squaredNorms[point] + squaredNorms[center]
                            - 2 * TensorPrimitives.Dot(vector, points[center]));
                        result[candidate][index] = Math.Min(distance, closest[index]);
                    }
                }
            });
    }

    private static double WeightedSum(double[] weights, double[] values)
    {
        double sum = 0;
        for (int index = 0; index < values.Length; index++)
        {
            sum += weights[index] * values[index];
        }

        return sum;
    }

    /// <summary>
    /// Sculley's mini-batch updates with the per-center learning rate
    /// <c>n / (total weight seen)</c>, so the occurrence weight scales each
    /// observation's pull without requiring unweighted replicas in the batch.
    /// Convergence is checked on the exponentially smoothed weighted inertia after
    /// every step but the first: a batch in a sparse region improves only its few
    /// points, so one batch's mean inertia is a poor proxy for progress and collapsing
    /// the whole history onto it would stop the refinement far too early.
    /// </summary>
    private static void RunMiniBatches(FitContext fit, Random random)
    {
        IReadOnlyList<float[]> points = fit.Points;
        IReadOnlyList<double> weights = fit.Weights;
        Centers centers = fit.Centers;

        int total = points.Count;
        int batchSize = fit.BatchSize;
        // This is a ceiling division done in long so that 30 * count cannot overflow. For 10000
        // points and a batch of 4096 it gives 300000 / 4096 rounded up = 74 steps.
        int totalSteps = (int)(((long)Epochs * total + batchSize - 1) / batchSize);

        // alpha = 2 * batch / (n + 1), capped at 1. When the batch covers all points there is no
        // smoothing. For 10000 points with a batch of 4096, alpha is about 0.82.
        double smoothing = Math.Min(1, 2.0 * batchSize / (total + 1));

        var batch = new int[batchSize];
        var batchLabels = new int[batchSize];
        var batchScores = new float[batchSize];

        var update = new CenterUpdate(centers.Count, centers.Dimension);
        double? smoothedInertia = null;
        double bestInertia = double.PositiveInfinity;
        int noImprovement = 0;

        for (int step = 0; step < totalSteps; step++)
        {
            if (step % StepCancellationStride is 0)
            {
                fit.CancellationToken.ThrowIfCancellationRequested();
            }

            for (int position = 0; position < batchSize; position++)
            {
                // Points are drawn with replacement, so a point drawn twice contributes its weight
                // twice.
                batch[position] = random.Next(total);
            }

            // Labels are taken against the centers as they were before this step's update.
            BoundedParallel.ForChunks(batchSize, PointsPerChunk, fit.MaxDegreeOfParallelism, fit.CancellationToken, (start, end) =>
            {
                for (int position = start; position < end; position++)
                {
                    batchLabels[position] = centers.Nearest(points[batch[position]], out batchScores[position]);
                }
            });

            double batchInertia = 0;
            for (int position = 0; position < batchSize; position++)
            {
                int index = batch[position];
                // The nearest-center score plus ||x||^2 is the squared distance. It is clamped at
                // zero against rounding.
                batchInertia += weights[index] * Math.Max(0, fit.SquaredNorms[index] + batchScores[position]);
            }

            update.Apply(centers, points, weights, batch, batchLabels);

            if (step != 0)
            {
                // The weighted sum is divided by the batch size, not by the total weight.
                batchInertia /= batchSize;
                double smoothed = smoothedInertia switch
                {
                    { } previous => previous * (1 - smoothing) + batchInertia * smoothing,
                    null => batchInertia,
                };

                smoothedInertia = smoothed;

                if (smoothed < bestInertia)
                {
                    bestInertia = smoothed;
                    noImprovement = 0;
                }
                else if (++noImprovement >= MaxNoImprovement)
                {
                    break;
                }
            }
        }
    }

    /// <summary>A uniform sample without replacement.</summary>
    private static int[] Sample(int count, int sampleSize, Random random)
    {
        var indices = new int[count];
        for (int index = 0; index < count; index++)
        {
            indices[index] = index;
        }

        // Returning here consumes no random numbers, so every later draw depends on whether the
        // sample was truncated.
        if (sampleSize >= count)
        {
            return indices;
        }

        for (int index = 0; index < sampleSize; index++)
        {
            int swap = random.Next(index, count);
            (indices[index], indices[swap]) = (indices[swap], indices[index]);
        }

        return indices[..sampleSize];
    }

    private static void CumulativeSum(double[] values, double[] cumulative)
    {
        double sum = 0;
        for (int index = 0; index < values.Length; index++)
        {
            sum += values[index];
            cumulative[index] = sum;
        }
    }

    /// <summary>Index of the first entry not below the value.</summary>
    private static int SearchSorted(double[] cumulative, double value)
    {
        int low = 0;
        int high = cumulative.Length;
        while (low < high)
        {
            // Computing the midpoint this way keeps low + high from overflowing.
            int middle = low + ((high - low) / 2);
            if (cumulative[middle] < value)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        // A value above the last entry returns the last index instead of running past the end.
        return Math.Min(low, cumulative.Length - 1);
    }

    /// <summary>
    /// Cluster centers with their cached squared norms, refreshed eagerly after every
    /// update so the nearest-center score <c>||c||^2 - 2 x.c</c> and every k-means++
    /// distance <c>||x||^2 - 2 x.c + ||c||^2</c> stay exact.
    /// </summary>
    private sealed class Centers
    {
        private readonly float[] coordinates;
        private readonly float[] squaredNorms;

        public Centers(int count, int dimension)
        {
            Count = count;
            Dimension = dimension;
            coordinates = new float[count * dimension];
            squaredNorms = new float[count];
        }

        public int Count { get; }

        public int Dimension { get; }

        /// <summary>
        /// Centers are stored row by row in one flat array.
        /// </summary>
        public Span<float> Coordinates(int center) => coordinates.AsSpan(center * Dimension, Dimension);

        public void Set(int center, ReadOnlySpan<float> point)
        {
            point.CopyTo(Coordinates(center));
            RefreshNorm(center);
        }

        public void RefreshNorm(int center)
        {
            ReadOnlySpan<float> vector = Coordinates(center);
            squaredNorms[center] = TensorPrimitives.Dot(vector, vector);
        }

        /// <summary>Index of the nearest center and the smallest <c>||c||^2 - 2 x.c</c> score.</summary>
        public int Nearest(ReadOnlySpan<float> point, out float score)
        {
            int best = 0;
            float bestScore = float.PositiveInfinity;
            for (int center = 0; center < Count; center++)
            {
                // ||x||^2 is the same for every center, so leaving it out keeps the ranking. With
                // the strict comparison, ties go to the lowest index.
                float candidate = squaredNorms[center]
                    - (2 * TensorPrimitives.Dot(point, coordinates.AsSpan(center * Dimension, Dimension)));
                if (candidate < bestScore)
                {
                    bestScore = candidate;
                    best = center;
                }
            }

            score = bestScore;
            return best;
        }
    }

    /// <summary>
    /// Accumulates a mini-batch's weighted sums so each touched center is updated once,
    /// in a fixed order, rather than once per point.
    /// </summary>
    /// <remarks>
    /// Updating per point is equivalent algebra but runs the learning-rate division
    /// and the norm refresh on every point.
    /// The weighted mean of a batch's points is a function of that batch alone, so
    /// applying it once bounds the per-batch work by the points the batch touches.
    /// Touched centers are flushed in the order of their first occurrence in the
    /// batch, which is a function of the data alone.
    /// </remarks>
    private sealed class CenterUpdate
    {
        private readonly int dimension;
        private readonly double[] accumulatedWeight;
        private readonly double[] batchSums;
        private readonly double[] batchWeight;
        private readonly bool[] touched;
        private readonly List<int> touchedCenters = [];

        public CenterUpdate(int centerCount, int dimension)
        {
            this.dimension = dimension;
            accumulatedWeight = new double[centerCount];
            batchSums = new double[centerCount * dimension];
            batchWeight = new double[centerCount];
            touched = new bool[centerCount];
        }

        public void Apply(Centers centers, IReadOnlyList<float[]> points, IReadOnlyList<double> weights, int[] batch, int[] labels)
        {
            for (int position = 0; position < batch.Length; position++)
            {
                int center = labels[position];
                ReadOnlySpan<float> vector = points[batch[position]];
                double weight = weights[batch[position]];

                if (!touched[center])
                {
                    touched[center] = true;
                    touchedCenters.Add(center);
                }

                batchWeight[center] += weight;
                Span<double> sums = batchSums.AsSpan(center * dimension, dimension);
                for (int coordinate = 0; coordinate < dimension; coordinate++)
                {
                    sums[coordinate] += weight * vector[coordinate];
                }
            }

            foreach (int center in touchedCenters)
            {
                Span<double> sums = batchSums.AsSpan(center * dimension, dimension);
                // Centers whose batch points all weigh zero are not moved. This also avoids
                // dividing by a zero updated weight.
                if (batchWeight[center] > 0)
                {
                    Span<float> coordinates = centers.Coordinates(center);
                    double previous = accumulatedWeight[center];
                    double updated = previous + batchWeight[center];
                    for (int coordinate = 0; coordinate < dimension; coordinate++)
                    {
                        // This is a running weighted mean: (old * W + batch sum) / (W + batch
                        // weight). With old 0.2, W 3 and a batch sum of 1.0 at weight 2, the
                        // result is (0.6 + 1.0) / 5 = 0.32. The first update has W 0, so the
                        // center jumps to the batch mean.
                        coordinates[coordinate] = (float)(((coordinates[coordinate] * previous) + sums[coordinate]) / updated);
                    }

                    accumulatedWeight[center] = updated;

                    // The moved center's cached squared norm is stale; both the
                    // k-means++ distances and the nearest-center search read it.
                    centers.RefreshNorm(center);
                }

                // Per-batch state is reset even for centers that did not move, so the next batch
                // starts from zero.
                sums.Clear();
                batchWeight[center] = 0;
                touched[center] = false;
            }

            touchedCenters.Clear();
        }
    }
}
