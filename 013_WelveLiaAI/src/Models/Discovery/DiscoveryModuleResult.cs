using System.Text.Json;

namespace WelveLia.AI.Models.Discovery;

/// <summary>Single module invocation outcome for the run log.</summary>
public sealed record DiscoveryModuleResult(
    string ModuleName,
    DiscoveryModuleStatus Status,
    DateTime StartedAtUtc,
    DateTime? CompletedAtUtc,
    long? DurationMs,
    string? Error,
    JsonElement? Summary);
