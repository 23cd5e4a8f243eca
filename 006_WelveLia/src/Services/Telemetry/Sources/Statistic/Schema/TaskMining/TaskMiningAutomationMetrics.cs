namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Автоматизация.
/// </summary>
public class TaskMiningAutomationMetrics
{
    /// <summary>Кандидаты на автоматизацию — только актуальное на конец периода.</summary>
    public int CandidatesTotal { get; set; }

    /// <summary>Распределение кандидатов по источнику — только актуальное на конец периода.</summary>
    public Dictionary<string, int> CandidatesBySource { get; set; }

    /// <summary>Устаревшие кандидаты — только актуальное на конец периода.</summary>
    public int CandidatesOutdated { get; set; }
    /// <summary>
    /// A nullable ratio beside its int count; null marks an undefined share, not zero.
    /// </summary>
    public double? CandidatesOutdatedRatio { get; set; }

    /// <summary>Кандидаты, связанные с сериями, и глубина связей.</summary>
    public int CandidatesWithSeries { get; set; }
    /// <summary>
    /// These depth blocks are reference types and not required, so they may be null in the output.
    /// </summary>
    public DepthMetrics SeriesPerCandidate { get; set; }
    public DepthMetrics RecordingsPerCandidate { get; set; }

    /// <summary>Распределение кандидатов по рутинности.</summary>
    public Dictionary<string, int> CandidatesRoutineBuckets { get; set; }

    /// <summary>Экспортированные RPA-спецификации за 30 дней и за все время. Значение null — неизвестно.</summary>
    public int? RpaSpecExported30d { get; set; }
    /// <summary>
    /// Null means unknown and must stay distinct from 0 exports when totals are combined.
    /// </summary>
    public int? RpaSpecExportedTotal { get; set; }

    /// <summary>Уникальных пользователей, согласовавших кандидата на автоматизацию, за 30 дней и за все время. Значение null — неизвестно.</summary>
    public int? CandidatesApprovedUniqueUsers30d { get; set; }
    public int? CandidatesApprovedUniqueUsersTotal { get; set; }
}
