/*
 * The same four nullable statistics as DepthMetrics under Value-suffixed names, each defaulting to
 * null.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class MetricResult
{
    public double? MaxValue { get; set; }
    public double? AvgValue { get; set; }
    public double? MedianValue { get; set; }
    public double? MinValue { get; set; }
}
