/*
 * Holds the result and envelope records for writes to a hot layer. HotLayerSaveResult reports a
 * save, HotLayerAppendResult reports an append, and HotLayerEvent pairs a DomainEvent with its
 * position string and the time it was stored. Static factories build consistent success or failure
 * instances.
 */
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Result from Hot Layer save operation (lightweight, doesn't block)
/// </summary>
public record HotLayerSaveResult
{
    public bool Success { get; init; }
    public string? Position { get; init; }
    public int EventCount { get; init; }
    public string? Error { get; init; }

    public static HotLayerSaveResult Ok(string position, int eventCount) =>
        new() { Success = true, Position = position, EventCount = eventCount };

    public static HotLayerSaveResult Fail(string error) =>
        new() { Success = false, Error = error };

    /// <summary>
    /// Counts as a success with zero events, yet Error carries an explanatory message, so a
    /// non-null Error alone does not mean failure.
    /// </summary>
    public static HotLayerSaveResult NotConfigured() =>
        new() { Success = true, EventCount = 0, Error = "Hot Layer not configured - events saved to EventStore directly" };
}

/// <summary>
/// Event stored in Hot Layer with position tracking
/// </summary>
public record HotLayerEvent
{
    public required string Position { get; init; }
    public required DomainEvent Event { get; init; }
    /// <summary>
    /// Defaults to the UTC time at construction unless an initializer sets it.
    /// </summary>
    public DateTimeOffset StoredAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Result from append-only write operation
/// </summary>
public record HotLayerAppendResult
{
    public required bool Success { get; init; }
    public string? LastPosition { get; init; }
    public int EventCount { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// count defaults to 1 for a single-event append.
    /// </summary>
    public static HotLayerAppendResult Ok(string position, int count = 1) =>
        new() { Success = true, LastPosition = position, EventCount = count };

    public static HotLayerAppendResult Fail(string error) =>
        new() { Success = false, Error = error, EventCount = 0 };
}
