using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared;
using WelveLia.Shared.Constants;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Published when a marker (a <see cref="NotationElementMarkerType"/> value)
/// is added to a node's marker set. The marker itself serves as the
/// sub-element key.
/// </summary>
[DomainEventType("MarkerAddedToNode")]
public sealed record MarkerAddedToNode : DomainEvent, ISubElementEvent
{
    /// <summary>
    /// Leaves NodeId as Guid.Empty and Marker at its enum default until the init properties are
    /// set.
    /// </summary>
    public MarkerAddedToNode()
    {
    }

    /// <summary>
    /// System.Text.Json binds these parameters to properties by name, so renaming nodeId or marker
    /// breaks deserialization.
    /// </summary>
    [JsonConstructor]
    public MarkerAddedToNode(Guid nodeId, NotationElementMarkerType marker)
    {
        NodeId = nodeId;
        Marker = marker;
    }

    /// <summary>The ID of the owner node (parent).</summary>
    public Guid NodeId { get; init; }

    /// <summary>The marker membership value that was added.</summary>
    public NotationElementMarkerType Marker { get; init; }

    /// <inheritdoc />
    Guid IElementEvent.ElementId => NodeId;

    /// <inheritdoc />
    object ISubElementEvent.SubElementKey => Marker;
}
