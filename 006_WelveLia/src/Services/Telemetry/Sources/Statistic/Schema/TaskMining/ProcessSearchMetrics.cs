/*
 * Process search statistics stored as plain ints, plus a wrapper that pairs one such set with an
 * epoch identifier.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Поиск процессов за период.
/// </summary>
public class ProcessSearchMetrics
{
    public int TotalUniversalLogsCount { get; set; }

    /// <summary>Процессов на журнал.</summary>
    public int ProcessesPerLogMax { get; set; }
    /// <summary>
    /// Average and median are ints, so any fractional value has to be converted by whoever fills
    /// them.
    /// </summary>
    public int ProcessesPerLogAvg { get; set; }
    public int ProcessesPerLogMedian { get; set; }
    public int ProcessesPerLogMin { get; set; }

    public int TotalProcessesCount { get; set; }

    /// <summary>Найдено процессов на монитор.</summary>
    public int ProcessesFoundPerRecorderMax { get; set; }
    public int ProcessesFoundPerRecorderAvg { get; set; }
    public int ProcessesFoundPerRecorderMedian { get; set; }
    public int ProcessesFoundPerRecorderMin { get; set; }
}

/// <summary>
/// EpochId tags one ProcessSearchMetrics. TaskMiningBlock keeps a list of these wrappers.
/// </summary>
public class NewProcessSearchMetrics
{
    public int EpochId { get; set; }
    public ProcessSearchMetrics ProcessSearchMetrics { get; set; }
}
