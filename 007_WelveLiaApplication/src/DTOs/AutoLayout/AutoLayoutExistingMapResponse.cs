namespace WelveLia.Application.DTOs.AutoLayout;

/// <summary>
/// Returns only position and connector updates, not the whole map as ApplyLayoutResponse does.
/// </summary>
public sealed record AutoLayoutExistingMapResponse
{
    /// <summary>
    /// Обновления позиций узлов.
    /// </summary>
    public required List<NodePositionUpdate> NodePositions { get; init; }

    /// <summary>
    /// Обновления коннекторов.
    /// </summary>
    public required List<ConnectorRoutingUpdate> ConnectorUpdates { get; init; }

    /// <summary>
    /// Диагностика раскладки.
    /// </summary>
    public string Diagnostics { get; init; }
}
