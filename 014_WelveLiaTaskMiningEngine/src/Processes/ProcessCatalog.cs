using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// The discovered-process library payload. Records are immutable after construction;
/// equality compares the nested collections by reference.
/// </summary>
/// <param name="Processes">Dominant process families.</param>
/// <param name="Themes">Behavioural themes over the process vocabulary.</param>
/// <param name="EpisodeCount">Number of episodes the catalog was mined from.</param>
/// <param name="EpisodeMedianLength">Median episode length at mining time.</param>
public sealed record ProcessCatalog(
    IReadOnlyList<DiscoveredProcess> Processes,
    IReadOnlyList<DiscoveredTheme> Themes,
    int EpisodeCount,
    int EpisodeMedianLength)
{
    /// <summary>A catalog that discovered nothing.</summary>
    public static ProcessCatalog Empty { get; } = new ProcessCatalog(
        Array.Empty<DiscoveredProcess>(), Array.Empty<DiscoveredTheme>(), 0, 0);
}
