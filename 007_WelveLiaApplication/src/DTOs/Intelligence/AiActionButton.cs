/*
 * Describes one action button with required id and label, optional JSON payload and confirmation
 * text.
 */
using System.Text.Json;

namespace WelveLia.Application.DTOs.Intelligence;

public sealed record AiActionButton
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Unset styles default to secondary.
    /// </summary>
    public string Style { get; init; } = "secondary";
    public Dictionary<string, JsonElement>? Payload { get; init; }
    public string? Confirm { get; init; }
}
