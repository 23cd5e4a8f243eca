namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents the position of a node in a process map.
/// </summary>
public record MapNodePositionDto : IPositionDto
{
    /// <summary>
    /// Gets the horizontal position of the node.
    /// </summary>
    public double X { get; init; }

    /// <summary>
    /// Gets the vertical position of the node.
    /// </summary>
    public double Y { get; init; }
}
