namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Блок мониторов.
/// </summary>
public class MonitorsMetrics
{
    /// <summary>Распределение мониторов по активности — только актуальное на конец периода.</summary>
    public Dictionary<string, int> RecordersByActivity { get; set; }

    /// <summary>Привязаны к сотруднику — только актуальное на конец периода.</summary>
    public int RecordersAssignedToEmployee { get; set; }

    /// <summary>Событий на монитор в день.</summary>
    public DepthMetrics EventsPerRecorderPerDay { get; set; }
}
