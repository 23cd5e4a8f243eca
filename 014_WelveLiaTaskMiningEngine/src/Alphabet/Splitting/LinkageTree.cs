using System.Collections.Generic;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

// A binary merge tree over a fixed set of leaves, mirroring what SciPy returns from linkage(): Leaf
// indexes leaves 0..n-1, and Left[step], Right[step], Distance[step] together describe merge step, whose
// node id is Leaf + step. Step 0 merges the two nearest leaves, so the distances along any path from a
// leaf toward the root are non-decreasing.
internal sealed record LinkageTree(int LeafCount, int[] Left, int[] Right, double[] Distance)
{
    /// <summary>
    /// With no merges this is LeafCount - 1: leaf 0 for a single leaf, and -1 for an empty tree.
    /// </summary>
    public int Root => LeafCount + Left.Length - 1;

    public bool IsLeaf(int node) => node < LeafCount;

    // The leaves under a node, in no particular order.
    public IReadOnlyList<int> Leaves(int node)
    {
        var result = new List<int>();
        var stack = new Stack<int>();
        stack.Push(node);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (IsLeaf(current)) { result.Add(current); continue; }
            var step = current - LeafCount;
            // Right goes on first so that Left pops first, although callers must not rely on the
            // order.
            stack.Push(Right[step]);
            stack.Push(Left[step]);
        }
        return result;
    }
}
