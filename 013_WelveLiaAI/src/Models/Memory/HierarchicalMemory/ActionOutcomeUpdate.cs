using WelveLia.AI.Models.CorporateMemoryLearning;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Частичная правка записи в corporate_memory_action_outcomes. Append-only через
/// UDT SCD2 «привязка к причине».
///
/// <para><b>Hot path</b> — Creator через <see cref="CorporateMemoryActionOutcomeUpdater"/></para>
/// <para><b>Контракт</b> — <see cref="LlmMemoryContracts.IActionOutcomeUpdateWriter"/></para>
/// </summary>
public sealed record ActionOutcomeUpdate
{
    /// <summary>
    /// Только терминально-новые статусы (Succeeded / Partial / Failed / Cancelled).
    /// Pending / InProgress → no-op (идемпотентность).
    /// </summary>
    public ActionStatus? Status { get; init; }

    /// <summary>Инициатором: actually_applied из approve-страницы merge-ветки apply.</summary>
    public string? ActionTaken { get; init; }

    /// <summary>Измерение через 24-72 ч (отдельный источник, не implementation_eval).</summary>
    public double? MetricAfter { get; init; }

    /// <summary>
    /// Like every member here it is nullable, so one update may carry any subset of fields.
    /// </summary>
    public string? MeasuredResult { get; init; }

    /// <summary>
    /// User-confirmed ROI ($). Превращает expected_roi_usd из ``оценка аналитика'' в
    /// ``подтверждённое значение''. Критичен для ROI-sdelok #1 и cohort-valuation
    /// Active-list predicate.
    /// </summary>
    public decimal? UserConfirmedRoi { get; init; }
}
