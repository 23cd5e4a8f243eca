/*
 * Command linking the node NodeId to the row RowKey of the data set DataSetId. The constructor
 * stores all three values as given, and Deconstruct returns them in that order.
 */
using System;

namespace WelveLia.Application.Commands.Map.ObjectSource;

public sealed record LinkObjectSourceCommand : BaseMapCommand
{
    public LinkObjectSourceCommand(Guid NodeId, Guid DataSetId, string RowKey) : base()
    {
        this.NodeId = NodeId;
        this.DataSetId = DataSetId;
        this.RowKey = RowKey;
    }

    public Guid NodeId { get; init; }
    public Guid DataSetId { get; init; }
    public string RowKey { get; init; }

    public void Deconstruct(out Guid NodeId, out Guid DataSetId, out string RowKey)
    {
        NodeId = this.NodeId;
        DataSetId = this.DataSetId;
        RowKey = this.RowKey;
    }
}
