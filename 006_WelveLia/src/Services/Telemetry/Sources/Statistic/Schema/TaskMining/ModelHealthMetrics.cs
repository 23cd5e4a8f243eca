namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Здоровье модели.
/// </summary>
public class ModelHealthMetrics
{
    /// <summary>
    /// Null can report a ratio whose base is empty, such as 0 of 0.
    /// </summary>
    public double? UnclusteredEventsRatio { get; set; }
    public double? OperationsNotInProcessRatio { get; set; }

    /// <summary>Текущий номер эпохи.</summary>
    public int CurrentEpochNumber { get; set; }
}
