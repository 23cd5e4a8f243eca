namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Рутинные операции.
/// </summary>
public class TaskMiningOperationsMetrics
{
    /// <summary>Рутинные операции — только актуальное на конец периода.</summary>
    public int OperationsTotal { get; set; }

    /// <summary>Наименование рутинной операции вручную — только актуальное на конец периода.</summary>
    public int OperationsRenamedManually { get; set; }

    /// <summary>Продолжительность одной рутинной операции — только актуальное на конец периода.</summary>
    public DepthMetrics OperationDuration { get; set; }

    /// <summary>Число кластеров, включающих рутинную операцию.</summary>
    public DepthMetrics ClustersPerOperation { get; set; }
}
