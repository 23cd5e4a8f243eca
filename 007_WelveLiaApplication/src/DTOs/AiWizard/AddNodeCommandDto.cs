/*
 * Carries one add-node command: the position, size and type that must be set, plus an optional
 * group and optional styling values that stay null when they are not given.
 */
namespace WelveLia.Application.DTOs.AiWizard;

using WelveLia.Shared.Enums;
using System.ComponentModel.DataAnnotations;

/// <summary>
/// Command to add a node to the canvas, with its geometry and visual props.
/// </summary>
public sealed record AddNodeCommandDto
{
    /// <summary>
    /// The required modifier makes every object initializer set NodeId, X, Y, Width, Height and
    /// Type.
    /// </summary>
    [Required] public required Guid NodeId { get; init; }
    [Required] public required double X { get; init; }
    [Required] public required double Y { get; init; }
    /// <summary>
    /// DataAnnotations validation accepts 1 to 100000 inclusive, so 0.5 fails and 1 passes.
    /// </summary>
    [Required][Range(1, 100000)] public required double Width { get; init; }
    [Required][Range(1, 100000)] public required double Height { get; init; }
    [Required] public required string Type { get; init; }
    public Guid? GroupId { get; init; }

    public string? Label { get; init; }
    public LabelPlacementType? LabelPlacement { get; init; }
    public string? TextColor { get; init; }
    public string? FillColor { get; init; }
    public bool? BorderDashed { get; init; }
    public string? BorderColor { get; init; }
    public int? FontSize { get; init; }
    public bool? FontBold { get; init; }
    public bool? FontItalic { get; init; }
    public bool? FontUnderline { get; init; }
    public bool? FontStrikethrough { get; init; }
    public List<string>? Markers { get; init; }
}
