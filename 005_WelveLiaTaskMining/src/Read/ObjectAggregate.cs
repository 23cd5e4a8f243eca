/*
 * Carries one object's aggregated duration and occurrence totals, overall and per recorder, and
 * derives its average duration per occurrence.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WelveLia.TaskMining.Read;

public sealed record ObjectAggregate(
    int LocalId,
    string Name,
    double TotalDurationS,
    int OccurrenceCount,
    int AutomationPotential,
    ComplexitySignals Signals,
    IReadOnlyDictionary<int, int> CountByRecorder,
    IReadOnlyDictionary<int, double> DurationByRecorder)
{
    /// <summary>
    /// Zero occurrences give 0 instead of dividing by zero; 90 s over 3 occurrences gives 30 s.
    /// </summary>
    public double AvgDurationS => OccurrenceCount == 0 ? 0 : TotalDurationS / OccurrenceCount;
}
