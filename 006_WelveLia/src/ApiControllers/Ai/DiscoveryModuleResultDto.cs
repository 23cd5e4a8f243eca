namespace WelveLia.ApiControllers.Ai;

using System.Text.Json;

/// <summary>
/// Minimal shape for one <see cref="DiscoveryModuleResult"/>
/// row. <c>Summary</c> is forwarded as raw JSON.
/// </summary>
public sealed record DiscoveryModuleResultDto(
    string ModuleName,
    string Status,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string? Error,
    JsonElement? Summary);
