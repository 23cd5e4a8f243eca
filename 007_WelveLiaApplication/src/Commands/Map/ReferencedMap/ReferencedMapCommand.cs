/*
 * Command making the node NodeId reference the map SourceMapId. It can carry that map's title as
 * well.
 */
using System;

namespace WelveLia.Application.Commands.Map.ReferencedMap;

public sealed record ReferencedMapCommand : BaseMapCommand
{
    /// <summary>
    /// The title is optional and stays null when omitted. Deconstruct then yields null for it, so
    /// readers must handle a missing title.
    /// </summary>
    public ReferencedMapCommand(Guid NodeId, Guid SourceMapId, string? SourceMapTitle = null) : base()
    {
        this.NodeId = NodeId;
        this.SourceMapId = SourceMapId;
        this.SourceMapTitle = SourceMapTitle;
    }

    public Guid NodeId { get; init; }
    public Guid SourceMapId { get; init; }
    public string? SourceMapTitle { get; init; }

    public void Deconstruct(out Guid NodeId, out Guid SourceMapId, out string? SourceMapTitle)
    {
        NodeId = this.NodeId;
        SourceMapId = this.SourceMapId;
        SourceMapTitle = this.SourceMapTitle;
    }
}
