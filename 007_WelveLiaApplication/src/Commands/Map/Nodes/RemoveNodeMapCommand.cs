/*
 * Identifies, by its Guid alone, the node a map command should remove.
 */
namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record RemoveNodeMapCommand(Guid NodeId) : BaseMapCommand;
