namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Воронка: единица — процесс (кластер).
/// </summary>
public class TaskMiningFunnelMetrics
{
    /// <summary>1 — Кластеров в базе — только актуальное на конец периода.</summary>
    public int ProcessesTotal { get; set; }

    /// <summary>2 — Процессы, ставшие кандидатами на автоматизацию.</summary>
    public int ProcessesToCandidate { get; set; }

    /// <summary>3 — Кандидаты на автоматизацию, связанные с сериями.</summary>
    public int CandidatesWithSeries { get; set; }

    /// <summary>6 — Кандидаты на автоматизацию, связанные с записями.</summary>
    public int CandidatesWithRecordings { get; set; }

    /// <summary>7 — Фактов экспорта RPA-спецификации за период.</summary>
    public int RpaSpecExported { get; set; }

    // Дополнительные данные, не входящие в воронку.

    /// <summary>4 — Фактов экспорта в карту процессов за период.</summary>
    public int ExportToProcessMap { get; set; }
}
