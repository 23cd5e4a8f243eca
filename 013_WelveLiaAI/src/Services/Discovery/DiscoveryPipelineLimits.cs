namespace WelveLia.AI.Services.Discovery;

using WelveLia.Mining.Models;
using System;
using System.Collections.Generic;

/// <summary>
/// Caps that keep discovery responsive on large submissions. These constants
/// are the shared thresholds checked before running anything expensive.
/// </summary>
public static class DiscoveryPipelineLimits
{
    /// <summary>Hard cap on trace variants fed through the DG/BPMN layer.</summary>
    public const int MaxVariants = 2000;

    /// <summary>
    /// Upper bound on the number of activities used for model discovery.
    /// </summary>
    public const int MaxActivitiesForModelDiscovery = 500;

    /// <summary>
    /// Total event count above which automatic BPMN enrichment is skipped.
    /// </summary>
    public const int MaxEventsForAutoBpmn = 500_000;

    /// <summary>
    /// Wall-clock cap for the whole model-quality block.
    /// </summary>
    public static readonly TimeSpan ModelQualityBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Per-replay/alignment cap on the number of traces.
    /// </summary>
    public const int MaxAlignmentTraces = 500;

    /// <summary>
    /// Cap on the number of variants used for precision computation.
    /// </summary>
    public const int MaxPrecisionVariants = 200;

    /// <summary>
    /// Rare-variant anomaly emission cap.
    /// </summary>
    public const int MaxRareVariantAnomalies = 100;

    /// <summary>
    /// This total is the figure checked against MaxEventsForAutoBpmn. For example, three traces of
    /// 200,000 events each give 600,000, which is over the cap. An empty list gives 0.
    /// </summary>
    public static int CountEvents(IReadOnlyList<EventTrace> traces)
    {
        var total = 0;
        foreach (var trace in traces)
            total += trace.Events.Count;
        return total;
    }
}
