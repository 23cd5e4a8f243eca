namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Кластеры и действия пользователя.
/// </summary>
public class TaskMiningEventsMetrics
{
    /// <summary>Кластеры — только актуальное на конец периода.</summary>
    public int ClustersTotal { get; set; }

    /// <summary>Действия пользователя за период.</summary>
    public int EventsTotal { get; set; }
    public int UniqueTextsTotal { get; set; }

    /// <summary>Кластеры, названные нейросетью — только актуальное на конец периода.</summary>
    public int ClustersNamedByLlm { get; set; }
    /// <summary>
    /// Null marks an undefined share, not a zero one.
    /// </summary>
    public double? ClustersNamedByLlmRatio { get; set; }

    /// <summary>Наименование кластера вручную — только актуальное на конец периода.</summary>
    public int ClustersRenamedManually { get; set; }

    /// <summary>Глубина кластера — только актуальное на конец периода.</summary>
    public DepthMetrics EventsPerCluster { get; set; }
    /// <summary>
    /// Reference type that defaults to null, so readers must handle a missing depth block.
    /// </summary>
    public DepthMetrics UniqueTextsPerCluster { get; set; }

    /// <summary>Уникальных приложений в действиях за период.</summary>
    public int DistinctAppsCount { get; set; }
}
