/*
 * Counts of digitized processes and of processes exported to canvas.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

public class DigitizationMetrics
{
    public int DigitizedProcessesCount { get; set; }
    public int ExportedToCanvasCount { get; set; }
}
