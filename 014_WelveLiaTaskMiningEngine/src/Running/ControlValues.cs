/*
 * Holds the engine's numeric control settings in one immutable record; Validate tests them one by
 * one in a fixed order and throws on the first that fails, so a caller with several bad values
 * sees only the first.
 */
#nullable enable

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Typed per-mine-task values of the engine settings: the eight
/// <c>control.*</c> entries of the engine settings JSON file.
/// </summary>
public sealed record ControlValues(
    double ClusterRepairLetterCap,

    int ClusterLetterMinOccurrences,

    double MinePatternsMinSupport,

    int EpisodesGTimeSeconds,

    double EpisodesAffinityThreshold,

    double EpisodesClusterThreshold,

    int EpisodesMinSupport,

    double EpisodesMinCoherence)
{
    /// <summary>
    /// Checks the values against their documented ranges.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A value is outside its documented
    /// range.</exception>
    public void Validate()
    {
        // Zero is excluded but 1.0 is allowed, so 0.0 throws and 1.0 passes; a NaN fails every
        // pattern test here because all its comparisons are false.
        RequireInRange(ClusterRepairLetterCap is > 0.0 and <= 1.0, ClusterRepairLetterCap,
            "cluster.repair_letter_cap", "(0, 1]");
        RequireInRange(ClusterLetterMinOccurrences > 0, ClusterLetterMinOccurrences,
            "cluster.letter_min_occurrences", "> 0");
        RequireInRange(MinePatternsMinSupport is >= 0.0 and <= 1.0, MinePatternsMinSupport,
            "mine_patterns.min_support", "[0, 1]");
        RequireInRange(EpisodesGTimeSeconds > 0, EpisodesGTimeSeconds,
            "discover_episodes.g_time_seconds", "> 0");
        RequireInRange(EpisodesClusterThreshold is > 0.0 and <= 1.0, EpisodesClusterThreshold,
            "discover_episodes.cluster_threshold", "(0, 1]");
        // This support is a count, so the smallest allowed value is 1, unlike the fraction in
        // mine_patterns.min_support.
        RequireInRange(EpisodesMinSupport >= 1, EpisodesMinSupport,
            "discover_episodes.min_support", ">= 1");
        RequireInRange(EpisodesMinCoherence is >= 0.0 and <= 1.0, EpisodesMinCoherence,
            "discover_episodes.min_coherence", "[0, 1]");
    }

    /// <summary>
    /// Takes the value as object so int and double settings share one helper; the value is used
    /// only when building the exception.
    /// </summary>
    private static void RequireInRange(bool inRange, object value, string path, string range)
    {
        if (!inRange)
        {
            // The settings path serves as the parameter name and the value becomes ActualValue; a
            // letter cap of 1.5 gives "cluster.repair_letter_cap must be in (0, 1]."
            throw new ArgumentOutOfRangeException(path, value, $"{path} must be in {range}.");
        }
    }
}
