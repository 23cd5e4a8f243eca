/*
 * Command to add a marker of the given type to the node NodeId. The constructor and Deconstruct
 * take and return the two values in the same order, so it can be built and unpacked like a tuple.
 */
using WelveLia.Shared.Constants;
using System;

namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record AddMarkerToNodeCommand : BaseMapCommand
{
    public AddMarkerToNodeCommand(Guid NodeId, NotationElementMarkerType Marker) : base()
    {
        this.NodeId = NodeId;
        this.Marker = Marker;
    }
    public Guid NodeId { get; init; }
    public NotationElementMarkerType Marker { get; init; }

    public void Deconstruct(out Guid NodeId, out NotationElementMarkerType Marker)
    {
        NodeId = this.NodeId;
        Marker = this.Marker;
    }
}
