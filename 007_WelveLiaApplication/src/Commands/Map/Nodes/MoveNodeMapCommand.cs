namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record MoveNodeMapCommand : BaseMapCommand
{
    public required Guid NodeId { get; init; }
    /// <summary>
    /// Both coordinates are required, so every move states the full position.
    /// </summary>
    public required double NewX { get; init; }
    public required double NewY { get; init; }
    /// <summary>
    /// Optional target group/lane for the node.
    /// </summary>
    public Guid? NewGroupId { get; init; }
}
