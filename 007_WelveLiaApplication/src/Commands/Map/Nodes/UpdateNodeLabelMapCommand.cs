/*
 * Pairs a node's Guid with its new label as a positional record.
 */
namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record UpdateNodeLabelMapCommand(Guid NodeId, string Label) : BaseMapCommand;
