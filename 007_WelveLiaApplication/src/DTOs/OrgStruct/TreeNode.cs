using WelveLia.Application.DTOs.DataSets;

namespace WelveLia.Application.DTOs.OrgStruct;

public class TreeNode
{
    public TreeNode(Guid tableId, ExpandTreeRequestData data, TreeNode? parent = null)
    {
        TableId = tableId;
        Data = data;
        Parent = parent;
    }

    public Guid TableId { get; }
    public ExpandTreeRequestData? Data { get; }

    /// <summary>
    /// Only the constructor assigns Parent, so a node cannot be moved under another parent after
    /// creation.
    /// </summary>
    public TreeNode? Parent { get; private set; }
    public List<TreeNode> Children { get; } = [];

    /// <summary>
    /// The child's Parent is set to this node, so GetAncestors can walk back up from it.
    /// </summary>
    public TreeNode AddChild(Guid tableId, ExpandTreeRequestData data)
    {
        var child = new TreeNode(tableId, data, this);
        Children.Add(child);
        return child; // Returning the child to allow for chaining or further manipulation
    }

    /// <summary>
    /// The node itself is excluded, so a root node returns an empty list.
    /// </summary>
    public List<TreeNode> GetAncestors()
    {
        var ancestors = new List<TreeNode>();
        var current = Parent;

        while (current != null)
        {
            ancestors.Add(current);
            current = current.Parent;
        }

        ancestors.Reverse(); // Root node first in the list

        return ancestors;
    }

    // Рекурсивный метод для поиска узла в дереве по предикату
    public TreeNode? FindNodeInSubtree(Func<TreeNode, bool> predicate)
    {
        // Depth-first search: this node is tested before its children, and the first match in
        // child order wins.
        if (predicate(this))
        {
            return this;
        }

        foreach (var child in Children)
        {
            var foundNode = child.FindNodeInSubtree(predicate);
            if (foundNode != null)
            {
                return foundNode;
            }
        }

        return null; // Узел не найден в этом дереве или его дочерних элементах
    }
}
