using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics.Tensors;
using System.Threading;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

// Hierarchical clustering over cosine distance with unweighted average linkage (UPGMA), laid out the way
// SciPy's linkage(method="average", metric="cosine") lays out its result.
//
// Merges are found with a nearest-neighbour chain, which merges reciprocal nearest neighbours in whatever
// order the chain meets them. Average linkage is reducible, so those merges and their heights are the ones
// the greedy closest-pair algorithm would make; Relabel puts them back in ascending height order.
//
// O(n²) time and memory throughout. The caller bounds n (LetterSplitter.MaxLeaves) before calling here.
internal static class AverageLinkage
{
    /// <summary>
    /// Cancellation is checked once per 256 rows or merge steps, which keeps the check cheap next
    /// to the O(n) inner loops.
    /// </summary>
    private const int CancellationStride = 256;

    // Cosine distance between the points; a zero vector counts as orthogonal to everything.
    public static LinkageTree Build(IReadOnlyList<double[]> points, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var count = points.Count;
        if (count < 2) return new LinkageTree(count, [], [], []);
        return FromOwnedDistances(CosineDistances(points, cancellationToken), count, cancellationToken);
    }

    // The same clustering over a precomputed condensed distance matrix. `condensed` is copied, not modified.
    public static LinkageTree BuildFromDistances(double[] condensed, int count, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The length is checked in long arithmetic so the product cannot overflow int. For zero or
        // one leaf the expected length is 0, so only an empty array passes.
        if (condensed.Length != (long)count * (count - 1) / 2)
            throw new ArgumentException("Сжатая матрица не соответствует числу листьев.", nameof(condensed));
        if (count < 2) return new LinkageTree(count, [], [], []);
        // The chain rewrites its matrix in place, so it gets a private copy.
        return FromOwnedDistances((double[])condensed.Clone(), count, cancellationToken);
    }

    private static LinkageTree FromOwnedDistances(double[] distances, int count, CancellationToken cancellationToken)
    {
        var (first, second, height) = NearestNeighborChain(distances, count, cancellationToken);
        return Relabel(count, first, second, height);
    }

    // A flat cut equivalent to SciPy's fcluster(t, criterion="distance") over `tree`: clusters are the
    // maximal subtrees whose height is at most `threshold`. A node's height is the largest average merge
    // distance anywhere beneath it. Labels come back dense from 1, numbered left-first from the root.
    // Iterative: a ~3,000-leaf chain-shaped tree is deep enough that recursion risks the stack.
    internal static int[] FlatClusters(LinkageTree tree, double threshold)
    {
        var labels = new int[tree.LeafCount];
        if (tree.LeafCount == 0) return labels;

        var steps = tree.Left.Length;
        var height = new double[steps];
        // Children of step s are leaves or earlier steps, so their heights are already filled in.
        for (var step = 0; step < steps; step++)
        {
            var overall = tree.Distance[step];
            foreach (var child in new[] { tree.Left[step], tree.Right[step] })
                if (!tree.IsLeaf(child)) overall = Math.Max(overall, height[child - tree.LeafCount]);
            height[step] = overall;
        }

        var nextId = 0;
        var pending = new Stack<int>();
        pending.Push(tree.Root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            // A leaf is always its own cluster, whatever the threshold.
            if (tree.IsLeaf(node) || height[node - tree.LeafCount] <= threshold)
            {
                var id = ++nextId;
                foreach (var leaf in tree.Leaves(node)) labels[leaf] = id;
                continue;
            }
            var step = node - tree.LeafCount;
            // Left is pushed last so it pops first, which gives the left-first label numbering.
            pending.Push(tree.Right[step]);
            pending.Push(tree.Left[step]);
        }
        return labels;
    }

    // n vectors → the n(n-1)/2 cosine distances, condensed in SciPy's row-major upper-triangle order.
    private static double[] CosineDistances(IReadOnlyList<double[]> points, CancellationToken cancellationToken)
    {
        var count = points.Count;
        var norms = new double[count];
        // A zero vector gets norm 0, so its denominator is 0, its similarity is 0 and its distance
        // to everything is 1.
        for (var i = 0; i < count; i++) norms[i] = Math.Sqrt(TensorPrimitives.Dot<double>(points[i], points[i]));

        var condensed = new double[(long)count * (count - 1) / 2];
        var index = 0L;
        for (var i = 0; i < count; i++)
        {
            if (i % CancellationStride == 0) cancellationToken.ThrowIfCancellationRequested();
            var row = points[i];
            for (var j = i + 1; j < count; j++, index++)
            {
                var denominator = norms[i] * norms[j];
                var similarity = denominator > 0 ? TensorPrimitives.Dot<double>(row, points[j]) / denominator : 0;
                // Rounding can push the similarity a hair past ±1; clamp it so no distance goes negative.
                if (Math.Abs(similarity) > 1) similarity = Math.CopySign(1, similarity);
                condensed[index] = 1 - similarity;
            }
        }
        return condensed;
    }

    // Row-major upper triangle of an n×n symmetric matrix with a zero diagonal.
    private static long CondensedIndex(int count, int row, int column)
    {
        // Either argument order works. Row and column must differ because the diagonal is not
        // stored. Example: with count 4, (1,2) maps to 4 - 1 + 0 = 3, after (0,1), (0,2) and
        // (0,3).
        if (row > column) (row, column) = (column, row);
        return (long)count * row - (long)row * (row + 1) / 2 + (column - row - 1);
    }

    // Nearest-neighbour chain. Grows a chain of progressively-nearest clusters and merges the two ends the
    // moment they turn out to be mutual nearest neighbours. `distances` doubles as the merge matrix:
    // merging `low` into `high` rewrites high's distances in place with the size-weighted average (UPGMA);
    // low is retired (size 0) and never read again. After a merge the rest of the chain is still a valid
    // chain, so the search resumes from its top.
    //
    // Emits count-1 steps in an arbitrary, non-monotonic order; the caller relabels them.
    private static (int[] First, int[] Second, double[] Height) NearestNeighborChain(
        double[] distances, int count, CancellationToken cancellationToken)
    {
        var steps = count - 1;
        var first = new int[steps];
        var second = new int[steps];
        var height = new double[steps];
        var size = new int[count];
        Array.Fill(size, 1);
        var chain = new int[count];
        var chainSize = 0;

        for (var step = 0; step < steps; step++)
        {
            if (step % CancellationStride == 0) cancellationToken.ThrowIfCancellationRequested();

            // An empty chain restarts from the lowest-index live cluster.
            if (chainSize == 0)
            {
                chainSize = 1;
                for (var i = 0; i < count; i++)
                    if (size[i] > 0) { chain[0] = i; break; }
            }

            int a, b;
            double closest;
            while (true)
            {
                a = chain[chainSize - 1];
                // Seeding with the distance to the previous element, combined with strict <, means
                // a tie keeps the predecessor, so mutual nearest neighbours are detected.
                if (chainSize > 1)
                {
                    b = chain[chainSize - 2];
                    closest = distances[CondensedIndex(count, a, b)];
                }
                else { b = -1; closest = double.PositiveInfinity; }

                for (var i = 0; i < count; i++)
                {
                    if (size[i] == 0 || i == a) continue;
                    var candidate = distances[CondensedIndex(count, a, i)];
                    // Strict < keeps the previous chain element on a tie, and otherwise the lowest index.
                    if (candidate < closest) { closest = candidate; b = i; }
                }
                // a's nearest neighbour is the element below it, so they are reciprocal nearest
                // neighbours and get merged.
                if (chainSize > 1 && b == chain[chainSize - 2]) break;
                chain[chainSize++] = b;
            }

            // Under a reducible linkage, removing the top two elements leaves the rest of the
            // chain still ordered by nearest neighbour.
            chainSize -= 2; // a and b leave the chain
            var (low, high) = a < b ? (a, b) : (b, a);
            var lowSize = size[low];
            var highSize = size[high];
            first[step] = low;
            second[step] = high;
            height[step] = closest;
            // Both sizes are read before being overwritten. From here on, high stands for the
            // merged cluster.
            size[low] = 0; size[high] = lowSize + highSize; // low retires here and nowhere else

            for (var other = 0; other < count; other++)
            {
                if (size[other] == 0 || other == high) continue;
                // Low's row is never rewritten, so it still holds the pre-merge distances.
                // Example: with lowSize 2, toLow 0.4, highSize 1 and toHigh 0.1, the new distance
                // is (0.8 + 0.1) / 3 = 0.3.
                var toLow = distances[CondensedIndex(count, other, low)];
                var index = CondensedIndex(count, other, high);
                distances[index] = (lowSize * toLow + highSize * distances[index]) / (lowSize + highSize);
            }
        }

        return (first, second, height);
    }

    // SciPy's Z layout: the merges stably sorted by ascending height, each merge's two sides resolved to
    // the clusters currently holding them, the smaller id on the left, and merge step s numbered count + s.
    private static LinkageTree Relabel(int count, int[] first, int[] second, double[] mergeDistance)
    {
        var steps = count - 1;
        // LINQ OrderBy is stable, so merges of equal height keep the order the chain emitted them
        // in.
        var order = System.Linq.Enumerable.Range(0, steps).OrderBy(merge => mergeDistance[merge]).ToArray();
        // The union-find covers n leaves plus n-1 merge nodes.
        var parent = new int[2 * count - 1];
        for (var node = 0; node < parent.Length; node++) parent[node] = node;

        var left = new int[steps];
        var right = new int[steps];
        var heights = new double[steps];
        for (var step = 0; step < steps; step++)
        {
            var merge = order[step];
            // A chain index names whatever cluster last absorbed it, so it resolves to the node of
            // that cluster's latest merge.
            var rootA = FindRoot(parent, first[merge]);
            var rootB = FindRoot(parent, second[merge]);
            left[step] = Math.Min(rootA, rootB);
            right[step] = Math.Max(rootA, rootB);
            heights[step] = mergeDistance[merge];
            var node = count + step;
            parent[rootA] = node;
            parent[rootB] = node;
        }
        return new LinkageTree(count, left, right, heights);
    }

    private static int FindRoot(int[] parent, int node)
    {
        var root = node;
        while (parent[root] != root) root = parent[root];
        // Path compression points every visited node straight at the root.
        while (parent[node] != root) { var next = parent[node]; parent[node] = root; node = next; }
        return root;
    }
}
