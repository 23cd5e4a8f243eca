namespace WelveLia.Mining.Models;

/// <summary>
/// An ordered activity pair for caller-supplied summarization queries.
/// </summary>
public readonly record struct ActivityPair(
    string Source,
    string Target);
