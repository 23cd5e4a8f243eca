/*
 * Describes one connector in the map-creation command: it links FromNodeId to ToNodeId with a
 * ConnectionType, and carries optional label, font and line styling plus waypoints, each left null
 * when unset.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Enums;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Команда добавления коннектора (связи между объектами).
/// </summary>
public sealed record AddConnectorCommandDto
{
    /// <summary>
    /// Guid is a value type, so [Required] never sees null here and Guid.Empty passes; the required
    /// keyword only forces the value to be set in an initializer.
    /// </summary>
    [Required]
    public required Guid ConnectorId { get; init; }

    [Required]
    public required Guid FromNodeId { get; init; }

    [Required]
    public required Guid ToNodeId { get; init; }

    public required ConnectionType Type { get; init; }

    /// <summary>
    /// Both handle strings stay required even when anchors are given; their Obsolete messages call
    /// them fallbacks for a missing anchor.
    /// </summary>
    [Required]
    [Obsolete("Легаси-идентификатор точки соединения на источнике (fallback, если SourceAnchor не задан)")]
    public required string SourceHandle { get; init; }

    [Required]
    [Obsolete("Легаси-идентификатор точки соединения на цели (fallback, если TargetAnchor не задан)")]
    public required string TargetHandle { get; init; }

    public ConnectorAnchor? SourceAnchor { get; init; }

    public ConnectorAnchor? TargetAnchor { get; init; }

    public string? Label { get; init; }

    public string? Color { get; init; }

    public int? FontSize { get; init; }

    public bool? FontBold { get; init; }

    public bool? FontItalic { get; init; }

    public bool? FontUnderline { get; init; }

    public bool? FontStrikethrough { get; init; }

    public string? EdgeType { get; init; }

    public string? LabelBackgroundColor { get; init; }

    public string? LabelBorderColor { get; init; }

    public bool? LabelBorderVisible { get; init; }

    public string? LineColor { get; init; }

    public List<WaypointDto>? Waypoints { get; init; }
}
