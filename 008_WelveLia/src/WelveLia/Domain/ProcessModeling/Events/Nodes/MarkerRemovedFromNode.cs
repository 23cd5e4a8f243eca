using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared;
using WelveLia.Shared.Constants;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Published when a marker is removed from a node's marker set. The marker
/// itself serves as the sub-element key.
/// </summary>
[DomainEventType("MarkerRemovedFromNode")]
public sealed record MarkerRemovedFromNode : DomainEvent, ISubElementEvent
{
    /// <summary>
    /// Without an initializer, NodeId stays Guid.Empty and Marker keeps its enum default.
    /// </summary>
    public MarkerRemovedFromNode()
    {
    }

    /// <summary>
    /// Used by System.Text.Json when reading; parameter names must keep matching NodeId and Marker.
    /// </summary>
    [JsonConstructor]
    public MarkerRemovedFromNode(Guid nodeId, NotationElementMarkerType marker)
    {
        NodeId = nodeId;
        Marker = marker;
    }

    /// <summary>The ID of the owner node (parent).</summary>
    public Guid NodeId { get; init; }

    /// <summary>The marker membership value that was removed.</summary>
    public NotationElementMarkerType Marker { get; init; }

    /// <inheritdoc />
    Guid IElementEvent.ElementId => NodeId;

    /// <inheritdoc />
    object ISubElementEvent.SubElementKey => Marker;
}
