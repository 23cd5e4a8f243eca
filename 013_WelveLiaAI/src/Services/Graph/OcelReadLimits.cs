namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Ceilings for OCEL reads against tenant-controlled data. Every tenant who can upload a
/// CSV can drive these reads, so an unbounded pull is a trivial memory-exhaustion vector.
/// </summary>
public static class OcelReadLimits
{
    /// <summary>
    /// Ceiling for window read limits: 5,000,000 events.
    /// </summary>
    public const int MaxWindowEvents = 5_000_000;
}
