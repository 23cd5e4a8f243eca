namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Пометка событий в диалогах за период: объём ручной разметки.
/// Считается от размеченных диалогов.
/// </summary>
public class LogMarkupMetrics
{
    public int MarkedDialogLogsCount { get; set; }
    public int TotalMarkedActionsCount { get; set; }

    public int ActionsInLogMax { get; set; }
    /// <summary>
    /// Averages and medians are ints, so a mean such as 3.5 cannot be stored exactly.
    /// </summary>
    public int ActionsInLogAvg { get; set; }
    public int ActionsInLogMedian { get; set; }
    public int ActionsInLogMin { get; set; }

    public int EventsInActionMax { get; set; }
    public int EventsInActionAvg { get; set; }
    public int EventsInActionMedian { get; set; }
    public int EventsInActionMin { get; set; }
}
