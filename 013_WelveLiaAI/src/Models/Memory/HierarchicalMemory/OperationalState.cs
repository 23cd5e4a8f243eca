using System.Text;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Operational state — консолидированное суждение "что сейчас происходит" для конкретного
/// процесса. Корректируется append-only через триггеры. <para/>
/// <b>Категория B для PIG-LLM</b> — собирается PigMemoryIntegration из существующих источников
/// (pig_discovery_insights + directive_execution_logs + serviceability_calculations).
/// </summary>
public sealed record OperationalState
{
    /// <summary>Имя процесса (PIG_LLM.Process_Columns[_L1].Node.Name).</summary>
    public required string ProcessName { get; init; }

    /// <summary>Последние значимые инсайты по этому процессу за 30 дней.</summary>
    public IReadOnlyList<InsightInfo> RecentInsights { get; init; } = [];

    /// <summary>Count критических аномалий (severity ∈ {Critical, Danger}).</summary>
    public int HighSeverityAnomalyCount { get; init; }

    /// <summary>Latest drift score из serviceability_calculations (0..2). null если нет данных.</summary>
    public double? LatestDriftScore { get; init; }

    /// <summary>Последние исполнения директивы (succeeded/skipped/pending).</summary>
    public IReadOnlyList<DirectiveExecutionInfo> RecentDirectiveExecutions { get; init; } = [];

    /// <summary>
    /// Цикл 6.A: профиль обратной связи, агрегированный по типу инсайта (insight_type =
    /// InsightInfo.Category). Key = Category (Anomaly/Drift/Trend/Prediction/…). Полезно для
    /// LLM-оценки новых инсайтов: понижать/поднимать severity в зависимости от того, как
    /// пользователи реагировали на прошлые инсайты того же типа.
    /// </summary>
    public IReadOnlyDictionary<string, FeedbackProfile> FeedbackByInsightType { get; init; }
        = new Dictionary<string, FeedbackProfile>();

    /// <summary>
    /// Рендерит компактный фрагмент для system prompt. Пропускается если OperationalState пустой
    /// (никаких активных данных). Цель — ≤ 300 токенов.
    /// </summary>
    public string ToPromptFragment()
    {
        // The header is always written, so even a state with no data yields one line.
        var sb = new StringBuilder();
        sb.AppendLine($"### Операционное состояние: {ProcessName}");

        // F2 rounds to two decimals using the current culture, e.g. 1.2345 becomes "1.23".
        if (LatestDriftScore is not null)
            sb.AppendLine($"Drift: {LatestDriftScore.Value:F2}");

        if (HighSeverityAnomalyCount > 0)
            sb.AppendLine($"Критические аномалии: {HighSeverityAnomalyCount}");

        // Dismissed insights are dropped. If all of them are dismissed, the whole section is left
        // out.
        var activeInsights = RecentInsights.Where(insight => !insight.IsDismissed).ToList();
        if (activeInsights.Count > 0)
        {
            sb.AppendLine("Прошлые инсайты (не дублируй):");
            foreach (var ins in activeInsights)
            {
                // The tag appears only when some feedback exists, e.g. " (feedback: 3 useful, 0
                // not_relevant)".
                var tag = ins.UsefulCount > 0 || ins.NotRelevantCount > 0
                    ? $" (feedback: {ins.UsefulCount} useful, {ins.NotRelevantCount} not_relevant)"
                    : "";
                // Only the date part of CreatedAt is shown; the time is ignored.
                sb.AppendLine($"- [{ins.CreatedAt:yyyy-MM-dd}] [{ins.Severity}] {ins.Title}{tag}");
            }
        }

        // Цикл 6.A: профиль feedback по типам — чтобы LLM знал что ценится пользователями.
        if (FeedbackByInsightType.Count > 0)
        {
            // This header prints whenever the dictionary has entries, even if no type passes a
            // threshold below.
            sb.AppendLine("Профиль предпочтений:");
            foreach (var (type, profile) in FeedbackByInsightType)
            {
                // Both thresholds are strict and the useful check wins. A type with rates 0.8 and
                // 0.6 is called valued, and one at exactly 0.7 useful and 0.5 not-relevant gets no
                // line.
                if (profile.UsefulRate > 0.7)
                    sb.AppendLine($"- Тип \"{type}\": высоко ценится пользователями");
                else if (profile.NotRelevantRate > 0.5)
                    sb.AppendLine($"- Тип \"{type}\": пользователи считают нерелевантным — понизь severity или пропусти");
            }
        }

        return sb.ToString();
    }
}

public sealed record InsightInfo(
    Guid Id,
    string Category,
    string Severity,
    string Title,
    DateTime CreatedAt,
    int UsefulCount,
    int NotRelevantCount,
    bool IsDismissed);

public sealed record DirectiveExecutionInfo(
    string DirectiveName,
    bool Triggered,
    string? Reasoning,
    DateTime EvaluatedAt);
