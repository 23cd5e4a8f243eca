/*
 * Holds replay counts and deviations; IsConforming needs zero missing, zero remaining and no
 * deviations.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Internal;

internal sealed record TraceReplayResult(
    int Produced,
    int Consumed,
    int Missing,
    int Remaining,
    IReadOnlyList<ConformanceDeviation> Deviations)
{
    public bool IsConforming => Missing == 0 && Remaining == 0 && Deviations.Count == 0;
}
