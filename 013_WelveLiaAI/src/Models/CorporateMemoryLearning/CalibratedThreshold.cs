/*
 * Stores one calibrated threshold for a metric, optionally tied to a process: the median and
 * quartiles of recent values, warning and critical bounds, a Direction, the sample count and a
 * confidence level.
 */
namespace WelveLia.AI.Models.CorporateMemoryLearning;

/// <summary>Self-tuning threshold persisted by <c>ThresholdCalibratorService</c>.</summary>
public class CalibratedThreshold
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? ProcessName { get; set; }
    public required string MetricName { get; set; }
    public double MedianValue { get; set; }
    public double P25Value { get; set; }
    public double P75Value { get; set; }
    public double WarningBound { get; set; }
    public double CriticalBound { get; set; }
    public ThresholdDirection Direction { get; set; }
    /// <summary>
    /// DataPoints and WindowSize are separate counts, so a threshold can record fewer points than
    /// its window.
    /// </summary>
    public int DataPoints { get; set; }
    public int WindowSize { get; set; } = 6;
    public ConfidenceLevel Confidence { get; set; }
    public string? UserOverrideJson { get; set; }
    public DateTime CalibratedAt { get; set; } = DateTime.UtcNow;
}
