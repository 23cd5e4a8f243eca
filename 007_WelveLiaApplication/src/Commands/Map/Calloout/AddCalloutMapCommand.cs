/*
 * Immutable input for adding a callout to a map. Identity, position and size must be set when the
 * record is created, while every text, display and font setting is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record AddCalloutMapCommand : BaseMapCommand
{
    public required Guid CalloutId { get; init; }
    public required Guid NodeId { get; init; }
    public required double X { get; init; }
    public required double Y { get; init; }
    /// <summary>
    /// DataAnnotations validation rejects widths below 1: 0.5 fails and 1 passes, since both bounds
    /// are inclusive.
    /// </summary>
    [Range(1, double.MaxValue)]
    public required double Width { get; init; }
    [Range(1, double.MaxValue)]
    public required double Height { get; init; }
    /// <summary>
    /// Optional members left out of the object initializer stay null.
    /// </summary>
    public string? Value { get; init; }
    public Guid? GroupId { get; init; }
    public bool? ShowNumber { get; init; }
    public bool? ShowName { get; init; }
    public bool? ShowTime { get; init; }
    public List<int>? PropertyTemplateIds { get; init; }
    public string? TextColor { get; init; }
    public int? FontSize { get; init; }
    public bool? FontBold { get; init; }
    public bool? FontItalic { get; init; }
    public bool? FontUnderline { get; init; }
    public bool? FontStrikethrough { get; init; }
}
