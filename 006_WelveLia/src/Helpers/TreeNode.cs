/*
 * Generic tree node with a fixed item. Children are added only through AddChild, which returns the
 * new node so deeper levels can be built from it.
 */
using System.Collections.ObjectModel;

namespace WelveLia.Helpers;

public class TreeNode<T>(T item)
{
    private readonly List<TreeNode<T>> _children = [];

    public ReadOnlyCollection<TreeNode<T>> Children => _children.AsReadOnly();
    public T Item { get; } = item;

    public TreeNode<T> AddChild(T item)
    {
        var node = new TreeNode<T>(item);
        _children.Add(node);
        return node;
    }
}
