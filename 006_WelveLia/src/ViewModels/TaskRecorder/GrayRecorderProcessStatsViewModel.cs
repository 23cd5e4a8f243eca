/*
 * Per-process statistics for a recorder: total, average and reference time in seconds, period
 * coverage percentage, and two RPA scores.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public class GrayRecorderProcessStatsViewModel
{
    public Guid ProcessId { get; set; }
    public string ProcessName { get; set; }
    public double TotalSecondsCost { get; set; }
    public double AvgSecondsCost { get; set; }
    public double AvgSecondsDeviation { get; set; }
    public double ReferenceSecondsCost { get; set; }
    public double PeriodCoverPercentage { get; set; }
    public double RpaEfficient { get; set; }
    public double RpaComplexity { get; set; }
}
