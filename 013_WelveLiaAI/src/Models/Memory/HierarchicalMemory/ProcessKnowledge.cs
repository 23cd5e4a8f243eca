using System.Text;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Actionable process context, formatted into a prompt fragment.
/// </summary>
public sealed record ProcessKnowledge
{
    /// <summary>Normalized process name.</summary>
    public required string ProcessName { get; init; }

    /// <summary>Process map ID this analysis came from.</summary>
    public Guid? ProcessMapId { get; init; }

    /// <summary>Calibrated statistical thresholds for key metrics.</summary>
    public IReadOnlyList<ThresholdInfo> Thresholds { get; init; } = [];

    /// <summary>Trend from historical snapshots.</summary>
    public TrendInfo? Trend { get; init; }

    /// <summary>Snapshot of the latest deterministic analysis (KPIs).</summary>
    public SnapshotInfo? LatestSnapshot { get; init; }

    /// <summary>Number of analysis runs used to calibrate.</summary>
    public int AnalysisRunCount { get; init; }

    /// <summary>When the most recent analysis was run.</summary>
    public DateTime? LastAnalyzedAt { get; init; }

    /// <summary>
    /// Formats this knowledge as a context block for prompt injection.
    /// </summary>
    public string ToPromptFragment()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"### Процесс: {ProcessName}");
        // Only the date is printed. The time of day is dropped, and no time zone conversion is
        // applied.
        sb.AppendLine($"Анализов: {AnalysisRunCount}"
            + (LastAnalyzedAt.HasValue ? $", последний: {LastAnalyzedAt.Value:yyyy-MM-dd}" : ""));

        // With no thresholds the heading is left out as well.
        if (Thresholds.Count > 0)
        {
            sb.AppendLine("Калиброванные пороги:");
            foreach (var t in Thresholds)
            {
                var userOvr = t.UserOverride is not null ? " [ручная корректировка]" : "";
                // A user override replaces only the warning bound; the median and the P25–P75
                // range still come from calibration. The marker at the end of the line tells the
                // reader which bound was set by hand.
                var warn    = t.UserOverride?.WarningBound ?? t.WarningBound;
                // Invariant culture keeps a dot as the decimal separator whatever the server
                // culture is. This stops a decimal comma from clashing with the commas between
                // fields. Example: 3.14159 prints as "3.14".
                sb.AppendLine(
                    $"- {t.MetricName}: медиана={t.Median.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"норма=[{t.P25.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}–{t.P75.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}], " +
                    $"предупреждение={warn.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"уверенность={t.Confidence}{userOvr}");
            }
        }

        if (Trend is not null)
            sb.AppendLine($"Тренд: {Trend.Summary}");

        // Every line ends with a newline, so fragments for several processes can be joined
        // directly.
        return sb.ToString();
    }
}

/// <summary>Per-metric calibrated thresholds.</summary>
public sealed record ThresholdInfo(
    string    MetricName,
    double    Median,
    double    P25,
    double    P75,
    double    WarningBound,
    double    CriticalBound,
    string    Direction,
    string    Confidence,
    int       DataPoints,
    ThresholdOverride? UserOverride);

/// <summary>Trend information from historical snapshots (string-normalized for prompt use).</summary>
public sealed record TrendInfo(
    string Summary,
    double? ConformanceDelta,
    double? CycleTimeDelta,
    int    SnapshotsCompared);

/// <summary>Summary of the latest deterministic analysis.</summary>
public sealed record SnapshotInfo(
    int?      TotalCases,
    int?      TotalVariants,
    double?   ConformanceFitness,
    TimeSpan? MedianCycleTime,
    double?   DriftDistance,
    DateTime  AnalyzedAt);
