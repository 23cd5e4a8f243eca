/*
 * Carries a batch of node type changes: each item wraps one node's new type, notation element,
 * markers, size, position and parent, together with an optional id and version and the acting
 * user's id.
 */
using WelveLia.Shared.Constants;

namespace WelveLia.ViewModels.ActionHub;

public class NodeUpdateTypeEventView
{
    /// <summary>
    /// Set to null! only to quiet nullable warnings, so this array stays null until a caller
    /// assigns it.
    /// </summary>
    public NodeUpdateTypeEventItemView[] Nodes { get; set; } = null!;
}

public class NodeUpdateTypeEventItemView
{
    public Guid? Id { get; set; }
    public int? Version { get; set; }
    public UpdateNodeTypeItemView Node { get; set; } = null!;
    public Guid UserId { get; set; }
}

public record UpdateNodeTypeItemView
{
    public Guid Id { get; init; }

    public int Version { get; init; }

    public string Type { get; init; } = string.Empty;

    public int? NotationElementId { get; init; }

    public List<NotationElementMarkerType> Markers { get; init; } = new List<NotationElementMarkerType>();

    public double Width { get; init; }

    public double Height { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public Guid? ParentId { get; init; }

    public int? ParentVersion { get; init; }

    public required bool CanHaveChildren { get; init; }
}
