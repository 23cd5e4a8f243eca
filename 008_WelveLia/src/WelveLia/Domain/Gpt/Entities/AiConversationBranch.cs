namespace WelveLia.Domain.Gpt.Entities;

public static class AiConversationBranch
{
    /// <summary>
    /// Resolves an active branch from a leaf message back to its root.
    /// Parent links must form a simple path; disconnected messages or cycles are invalid.
    /// </summary>
    public static IReadOnlyList<Guid> Resolve(
        IReadOnlyDictionary<Guid, Guid?> parents,
        Guid? leafId)
    {
        var path = new List<Guid>();
        var visited = new HashSet<Guid>();

        // The walk stops at the root, whose parent is null. A null leaf yields an empty path.
        while (leafId.HasValue)
        {
            var currentId = leafId.Value;
            // The visited set stops a cycle from looping forever. A parent id missing from the map
            // also counts as a broken branch.
            if (!visited.Add(currentId) || !parents.TryGetValue(currentId, out var parentId))
                throw new InvalidOperationException("Invalid conversation branch.");

            path.Add(currentId);
            leafId = parentId;
        }

        // The path is collected from leaf to root, so it is reversed to return it root first.
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Walks from start toward the root and returns the first id found in candidates. Returns null
    /// if start is null or no candidate lies on the path; it throws on cycles like Resolve.
    /// </summary>
    public static Guid? FindNearest(
        IReadOnlyDictionary<Guid, Guid?> parents,
        Guid? start,
        IReadOnlySet<Guid> candidates)
    {
        var visited = new HashSet<Guid>();
        while (start.HasValue)
        {
            var currentId = start.Value;
            if (!visited.Add(currentId) || !parents.TryGetValue(currentId, out var parentId))
                throw new InvalidOperationException("Invalid conversation branch.");

            if (candidates.Contains(currentId))
                return currentId;

            start = parentId;
        }
        return null;
    }
}
