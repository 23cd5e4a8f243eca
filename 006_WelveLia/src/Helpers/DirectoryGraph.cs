/*
 * Holds a directed graph of field relationships, each one an edge from LeftFieldId to
 * RightFieldId, and finds a path between two fields by depth-first search. The constructor builds
 * the adjacency list once; FindPath can then be called repeatedly, because each call uses fresh
 * visited and path collections.
 */
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.Helpers;

public class DirectoryGraph
{
    private Dictionary<Guid, List<Guid>> adjacencyList;

    public DirectoryGraph(List<ModelRelationship> relationships)
    {
        adjacencyList = new Dictionary<Guid, List<Guid>>();
        foreach (var relationship in relationships)
        {
            if (!adjacencyList.ContainsKey(relationship.LeftFieldId))
            {
                adjacencyList[relationship.LeftFieldId] = new List<Guid>();
            }
            adjacencyList[relationship.LeftFieldId].Add(relationship.RightFieldId);
        }
    }

    /// <summary>
    /// Returns the nodes from start to end inclusive, or an empty list when end is unreachable;
    /// start equal to end gives a one-element list. The result is the first path found in edge
    /// insertion order, not necessarily the shortest.
    /// </summary>
    public List<Guid> FindPath(Guid start, Guid end)
    {
        var path = new List<Guid>();
        var visited = new HashSet<Guid>();
        DFS(start, end, visited, path);
        return path;
    }

    private bool DFS(Guid current, Guid end, HashSet<Guid> visited, List<Guid> path)
    {
        visited.Add(current);
        path.Add(current);

        if (current == end)
            return true;

        if (adjacencyList.ContainsKey(current))
        {
            foreach (var neighbor in adjacencyList[current])
            {
                // Visited nodes are never unmarked, so each node is expanded at most once per
                // search.
                if (!visited.Contains(neighbor) && DFS(neighbor, end, visited, path))
                {
                    return true;
                }
            }
        }

        // At a dead end this node is removed, so the list only ever holds the current candidate
        // path.
        path.RemoveAt(path.Count - 1);
        return false;
    }

}
