/*
 * Records that describe a form as one AI block: a form id, an ordered list of fields, and a submit
 * label. Each field carries a type, name and label, plus optional choices, numeric bounds and a
 * default.
 */
using System.Text.Json;

namespace WelveLia.Application.DTOs.Intelligence;

public sealed record FormBlock : AiBlock
{
    public required string FormId { get; init; }

    public required IReadOnlyList<FormField> Fields { get; init; }

    /// <summary>
    /// Used unless an object initializer sets SubmitLabel explicitly.
    /// </summary>
    public string SubmitLabel { get; init; } = "Отправить";
}

public sealed record FormField
{
    public required string Type { get; init; }

    public required string Name { get; init; }

    public required string Label { get; init; }

    public string? Placeholder { get; init; }

    public IReadOnlyList<FormSelectOption>? Options { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public double? Step { get; init; }

    /// <summary>
    /// JsonElement holds the default as a raw JSON value, so a number, string, boolean or array all
    /// fit this one property.
    /// </summary>
    public JsonElement? Default { get; init; }
}

public sealed record FormSelectOption
{
    public required string Value { get; init; }

    public required string Label { get; init; }

    public string? Description { get; init; }
}
