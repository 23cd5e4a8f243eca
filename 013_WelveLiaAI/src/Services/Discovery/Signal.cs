using System.Security.Cryptography;

namespace WelveLia.AI.Services.Discovery;

public sealed record Signal(Guid Id, string Type, Guid ContextId, DateTime CreatedAt)
{
    /// <summary>
    /// Every call gets a fresh Id, so two signals of the same type and context stay distinct.
    /// CreatedAt is always UTC.
    /// </summary>
    public static Signal Create(string type, Guid contextId) =>
        new(Guid.NewGuid(), type, contextId, DateTime.UtcNow);
}

/// <summary>
/// Stable 16-char hex fingerprint for a variant's <c>activity_sequence</c>. The variant channel keys
/// <c>analysis_variant.structural_sig</c> (and mines <c>process_correlation</c> pair keys) by it, so it must be
/// deterministic across runs and pods — never <c>string.GetHashCode()</c> (randomized per process since .NET
/// Core 3.0). The input sequence is already ordinal-sorted by <c>PrefixSpanAlgorithm</c>, so a canonical string of
/// the sequence needs no extra ordering. Wide enough (64-bit) that collisions across the few thousand variants per
/// process are negligible.
/// </summary>
public static class VariantFingerprint
{
    private const string StepSeparator = "->";

    /// <summary>
    /// The first 8 bytes of SHA-256 over the UTF-8 bytes, as 16 lowercase hex chars. Non-ASCII
    /// activity names hash the same on every machine.
    /// </summary>
    public static string Compute(string sequence) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sequence))).Substring(0, 16);

    /// <summary>
    /// The join uses "-&gt;", as in AnomalyDetectionModule's AffectedEntity, so both overloads
    /// agree on that string.
    /// </summary>
    public static string Compute(IEnumerable<string> activitySequence) => Compute(string.Join(StepSeparator, activitySequence));
}
