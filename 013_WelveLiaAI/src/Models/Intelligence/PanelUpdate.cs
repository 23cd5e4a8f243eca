namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Update to be pushed to an information panel.
/// </summary>
public sealed class PanelUpdate
{
    /// <summary>
    /// Type of panel: preview, inputs, outputs, dataModel, swot.
    /// </summary>
    public required string PanelType { get; init; }

    /// <summary>
    /// JSON-serialized panel data.
    /// </summary>
    public required string DataJson { get; init; }
}
