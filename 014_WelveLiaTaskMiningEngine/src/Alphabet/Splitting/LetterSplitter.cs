using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

// Splits one letter's actions into parts by descending an average-linkage dendrogram of their vectors: a
// piece heavier than the weight cap is broken at the first merge down its heavier side whose lighter child
// carries enough occurrences, provided that merge sits above the distance floor.
//
// Exhaustive: every position ends up in exactly one part.
internal static class LetterSplitter
{
    // Above this many actions the hierarchy is built over k-means buckets of them instead: average linkage
    // is quadratic in leaf count, and 3,000 leaves already mean about 4.5 M condensed distances.
    public const int MaxLeaves = 3000;

    public const int PcaDimension = 256;

    public const int PcaSample = 60000;

    // Default merge height at or below which a piece is not split any further.
    public const double DistanceFloor = 0.03;

    public static IReadOnlyList<int[]> Split(
        IReadOnlyList<float[]> vectors,
        IReadOnlyList<double> occurrences,
        double weightCap,
        int minPartOccurrences,
        int maxLeaves,
        double distanceFloor,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        if (vectors.Count != occurrences.Count)
            throw new ArgumentException($"Vectors ({vectors.Count}) and occurrences ({occurrences.Count}) differ in count.");
        cancellationToken.ThrowIfCancellationRequested();

        var count = vectors.Count;
        // Cosine distance ignores norms, so normalize once and let the hierarchy work in plain dot
        // products from here on.
        var normalized = UnitVectors.NormalizedAll(vectors, cancellationToken);

        // Each position weighs in k-means and in its leaf's centroid by its occurrence count, at least 1.
        var pointWeights = new double[count];
        // The floor of 1 lets actions with zero occurrences still pull on k-means and centroids.
        // Leaf and node weights below use the raw counts instead.
        for (var i = 0; i < count; i++) pointWeights[i] = Math.Max(occurrences[i], 1);
        var (leafOf, leafCount) = Leaves(normalized, pointWeights, maxLeaves, maxDegreeOfParallelism, cancellationToken);
        // One leaf or none gives a single part of every position. Empty input therefore returns
        // one empty part.
        if (leafCount < 2) return [Enumerable.Range(0, count).ToArray()];

        var leafWeight = new double[leafCount];
        for (var i = 0; i < count; i++) leafWeight[leafOf[i]] += occurrences[i];

        // Each leaf becomes a single unit vector, even when it holds one action, so the dendrogram
        // has at most maxLeaves leaves.
        var tree = AverageLinkage.Build(LeafCentroids(normalized, pointWeights, leafOf, leafCount), cancellationToken);
        var nodeWeight = NodeWeights(tree, leafWeight);
        var finished = Descend(tree, nodeWeight, weightCap, minPartOccurrences, distanceFloor, cancellationToken);
        return Parts(tree, finished, leafOf, occurrences);
    }

    // The leaves the average-linkage tree is built over: the actions themselves up to maxLeaves, and
    // beyond that k-means buckets of them, because the tree's time and memory are quadratic in leaf count.
    private static (int[] LeafOf, int Leaves) Leaves(
        IReadOnlyList<float[]> normalized, double[] pointWeights, int maxLeaves, int maxDegreeOfParallelism,
        CancellationToken cancellationToken)
    {
        var count = normalized.Count;
        if (count <= maxLeaves) return (Enumerable.Range(0, count).ToArray(), count);

        var assignment = WeightedMiniBatchKMeans.Fit(normalized, pointWeights, maxLeaves, maxDegreeOfParallelism, cancellationToken);

        // Leaf ids must run 0..k-1 for the linkage routines downstream, and k-means only guarantees its
        // ids are below k. A centroid that loses every member keeps no id.
        var remap = new int[maxLeaves];
        Array.Fill(remap, -1);
        foreach (var raw in assignment) remap[raw] = 0;
        var leaves = 0;
        for (var raw = 0; raw < maxLeaves; raw++)
            if (remap[raw] == 0) remap[raw] = leaves++;

        var leafOf = new int[count];
        for (var i = 0; i < count; i++) leafOf[i] = remap[assignment[i]];
        return (leafOf, leaves);
    }

    // One unit-norm centroid per leaf, mean weighted by each action's own weight — a frequent action
    // pulls its leaf's centroid toward itself accordingly.
    private static List<double[]> LeafCentroids(
        IReadOnlyList<float[]> normalized, double[] pointWeights, int[] leafOf, int leafCount)
    {
        var dimensions = normalized.Count == 0 ? 0 : normalized[0].Length;
        var centroids = new List<double[]>(leafCount);
        for (var leaf = 0; leaf < leafCount; leaf++) centroids.Add(new double[dimensions]);
        for (var i = 0; i < normalized.Count; i++)
        {
            var target = centroids[leafOf[i]];
            var vector = normalized[i];
            var weight = pointWeights[i];
            for (var k = 0; k < dimensions; k++) target[k] += vector[k] * weight;
        }
        foreach (var centroid in centroids) UnitVectors.NormalizeInPlace(centroid);
        return centroids;
    }

    // Aggregated member weight of every subtree, leaves and merge nodes alike, in one forward pass:
    // merge step s is node LeafCount + s, whose children are always built before it.
    private static double[] NodeWeights(LinkageTree tree, double[] leafWeight)
    {
        var weight = new double[tree.LeafCount + tree.Left.Length];
        leafWeight.CopyTo(weight, 0);
        for (var step = 0; step < tree.Left.Length; step++)
            weight[tree.LeafCount + step] = weight[tree.Left[step]] + weight[tree.Right[step]];
        return weight;
    }

    // Breaks pieces off the root until each remaining piece is at or under the weight cap, has no merge
    // left whose lighter child carries minPartOccurrences, or would only split at a height at or below
    // distanceFloor. A piece's weight counts its node and every splinter it carries.
    private static List<Piece> Descend(LinkageTree tree, double[] nodeWeight, double weightCap, int minPartOccurrences, double distanceFloor,
        CancellationToken cancellationToken)
    {
        var finished = new List<Piece>();
        var pending = new Stack<Piece>();
        pending.Push(new Piece(tree.Root, []));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var piece = pending.Pop();
            var occurrences = nodeWeight[piece.Node];
            foreach (var splinter in piece.Splinters) occurrences += nodeWeight[splinter];

            // SplitOnce runs only for pieces over the cap. A split at or below the floor is
            // rejected, and the whole piece is finished as it stands.
            if (occurrences > weightCap && SplitOnce(tree, nodeWeight, piece, minPartOccurrences) is { } split
                && split.Height > distanceFloor)
            {
                // The leg is pushed last so it is examined next. The remainder keeps the heavier
                // side plus all splinters, so no leaf is lost.
                pending.Push(split.Remainder);
                pending.Push(split.Leg);
                continue;
            }
            finished.Add(piece);
        }
        return finished;
    }

    // Walks down the heavier side of the piece's subtree to the first merge whose lighter child carries at
    // least minPartOccurrences and breaks that child off as a new piece. The lighter children passed on the
    // way are too small to stand alone and stay with the remainder as splinters. Returns the remainder, the
    // broken-off leg and that merge's height, or null when the walk reaches a leaf first.
    private static (Piece Remainder, Piece Leg, double Height)? SplitOnce(
        LinkageTree tree, double[] nodeWeight, Piece piece, int minPartOccurrences)
    {
        var legs = new List<int>(piece.Splinters);
        for (var node = piece.Node; !tree.IsLeaf(node);)
        {
            var step = node - tree.LeafCount;
            var left = tree.Left[step];
            var right = tree.Right[step];
            // On equal weights the left child counts as heavier.
            var (heavier, lighter) = nodeWeight[left] >= nodeWeight[right] ? (left, right) : (right, left);
            // The comparison uses raw occurrence sums, not the floored point weights.
            if (nodeWeight[lighter] >= minPartOccurrences)
                return (new Piece(heavier, legs.ToArray()), new Piece(lighter, []), tree.Distance[step]);
            legs.Add(lighter);
            node = heavier;
        }
        return null;
    }

    // Maps every leaf to the finished piece holding it, then lists each part's positions in input order,
    // parts heaviest first, ties keeping the order the descent finished them in.
    private static IReadOnlyList<int[]> Parts(
        LinkageTree tree, List<Piece> finished, int[] leafOf, IReadOnlyList<double> occurrences)
    {
        var partOfLeaf = new int[tree.LeafCount];
        for (var part = 0; part < finished.Count; part++)
        {
            // A piece's node subtree and its splinters are disjoint from every other piece's, so
            // each leaf is written exactly once.
            foreach (var leaf in tree.Leaves(finished[part].Node)) partOfLeaf[leaf] = part;
            foreach (var splinter in finished[part].Splinters) foreach (var leaf in tree.Leaves(splinter)) partOfLeaf[leaf] = part;
        }

        var positions = new List<int>[finished.Count];
        var weights = new double[finished.Count];
        for (var part = 0; part < finished.Count; part++) positions[part] = [];
        for (var i = 0; i < leafOf.Length; i++)
        {
            var part = partOfLeaf[leafOf[i]];
            positions[part].Add(i);
            weights[part] += occurrences[i];
        }
        // OrderByDescending is stable, so parts of equal weight keep their descent order.
        return Enumerable.Range(0, finished.Count).OrderByDescending(part => weights[part])
            .Select(part => positions[part].ToArray()).ToList();
    }

    /// <summary>
    /// Splinters are subtrees detached while walking the heavier side. They belong to the piece
    /// even though they sit outside Node's subtree.
    /// </summary>
    private readonly record struct Piece(int Node, int[] Splinters);
}
