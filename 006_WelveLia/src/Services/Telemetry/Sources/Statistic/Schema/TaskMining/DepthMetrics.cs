/*
 * Max, average, median and minimum of a distribution, each null until it is set.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class DepthMetrics
{
    public double? Max { get; set; }
    public double? Avg { get; set; }
    public double? Median { get; set; }
    public double? Min { get; set; }
}
