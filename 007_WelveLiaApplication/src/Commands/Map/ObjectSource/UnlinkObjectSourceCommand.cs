/*
 * Command removing the object-source link from the node NodeId. It carries only that id plus the
 * base command fields.
 */
using System;

namespace WelveLia.Application.Commands.Map.ObjectSource;

public sealed record UnlinkObjectSourceCommand : BaseMapCommand
{
    public UnlinkObjectSourceCommand(Guid NodeId) : base()
    {
        this.NodeId = NodeId;
    }

    public Guid NodeId { get; init; }

    public void Deconstruct(out Guid NodeId)
    {
        NodeId = this.NodeId;
    }
}
