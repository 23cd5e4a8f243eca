namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents the style configuration for a connector's label.
/// </summary>
public record MapConnectorLabelStyleDto
{
    public string? Fill { get; init; }
    /// <summary>
    /// Defaults to zero when unset, unlike the node style's 14.
    /// </summary>
    public int FontSize { get; init; }
    public string? FontStyle { get; init; }
    public int FontWeight { get; init; }
    public string? TextDecoration { get; init; }
}
