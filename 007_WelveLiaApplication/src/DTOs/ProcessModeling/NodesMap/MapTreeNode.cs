/*
 * Recursive tree node; each node holds its children as further MapTreeNode records.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.NodesMap;
public record MapTreeNode(
    Guid Id,
    string Title,
    bool IsSpace,
    List<MapTreeNode> Children
);
