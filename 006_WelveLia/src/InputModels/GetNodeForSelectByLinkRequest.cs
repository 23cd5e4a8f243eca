/*
 * Pairs a source node id with a link node id for one lookup.
 */
using System;

namespace WelveLia.InputModels;

public class GetNodeForSelectByLinkRequest
{
    public Guid SourceNodeId { get; set; }
    public Guid LinkNodeId { get; set; }
}
