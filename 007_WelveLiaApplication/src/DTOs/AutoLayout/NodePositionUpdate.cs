/*
 * Gives one node's placed position and size after layout; label placement and parent container are
 * optional and stay null when not supplied.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.AutoLayout;

public sealed record NodePositionUpdate
{
    public required Guid NodeId { get; init; }
    public required double X { get; init; }
    public required double Y { get; init; }
    public required double Width { get; init; }
    public required double Height { get; init; }

    /// <summary>
    /// Размещение метки (опционально).
    /// </summary>
    public LabelPlacementType? LabelPlacement { get; init; }

    /// <summary>
    /// Родительский контейнер (опционально).
    /// </summary>
    public Guid? ParentId { get; init; }
}
