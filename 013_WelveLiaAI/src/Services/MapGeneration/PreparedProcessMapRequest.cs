namespace WelveLia.AI.Services.MapGeneration;

/// <summary>
/// Normalized non-mutating process map request accepted from human, deterministic, or
/// future LLM callers.
/// </summary>
public sealed record PreparedProcessMapRequest(
    string Source,
    bool IsTypicalDraft,
    IReadOnlyList<string>? Assumptions,
    string? Question,
    string? Error);
