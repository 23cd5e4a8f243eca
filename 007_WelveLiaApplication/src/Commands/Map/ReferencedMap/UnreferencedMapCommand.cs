/*
 * Command removing the map reference from the node NodeId. Its only payload is that node id.
 */
using System;

namespace WelveLia.Application.Commands.Map.ReferencedMap;

public sealed record UnreferencedMapCommand : BaseMapCommand
{
    public UnreferencedMapCommand(Guid NodeId) : base()
    {
        this.NodeId = NodeId;
    }

    public Guid NodeId { get; init; }

    public void Deconstruct(out Guid NodeId)
    {
        NodeId = this.NodeId;
    }
}
