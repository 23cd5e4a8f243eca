/*
 * Base for graph nodes and edges: one gray flag and one duration per addition, with plan/fact
 * checks and duration summaries computed from those lists.
 */
using System.Linq;

namespace WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;

public class AbstractGraphItem
{
    public List<bool> IsGrayFeatures { get; init; }
    public bool IsOnlyPlan => IsGrayFeatures.All(f => !f);
    public bool IsOnlyFact => IsGrayFeatures.All(f => f);
    public List<int> Durations { get; init; }
    /// <summary>
    /// Average throws on an empty list. All returns true for an empty list, so IsOnlyPlan and
    /// IsOnlyFact would then both be true.
    /// </summary>
    public double AvgDurationSeconds => Durations.Average();
    public double SumDurationSeconds => Durations.Sum();
}
