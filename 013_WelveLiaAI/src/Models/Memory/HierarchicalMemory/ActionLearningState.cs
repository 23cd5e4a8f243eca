/*
 * Builds the text block on a process's past recommendations that gets injected into an agent's
 * context. The output is a heading followed by one line per outcome, each with its status, its
 * metric change and its ROI, and then fixed guidance lines. RecentRequests is not used in the
 * text.
 */
using System.Text;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Состояние обучения действиям для конкретного процесса.
/// </summary>
public sealed record ActionLearningState
{
    /// <summary>Название процесса.</summary>
    public required string ProcessName { get; init; }

    /// <summary>Список результатов прошлых рекомендаций.</summary>
    public IReadOnlyList<ActionOutcomeInfo> Outcomes { get; init; } = Array.Empty<ActionOutcomeInfo>();

    /// <summary>Последние запросы на действия.</summary>
    public IReadOnlyList<ActionRequestInfo> RecentRequests { get; init; } = Array.Empty<ActionRequestInfo>();

    /// <summary>
    /// Генерирует fragment для инжекции в контекст агента.
    /// Показывает историю действий — что пробовали, что помогло, что не помогло.
    /// </summary>
    public string ToPromptFragment()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"### История действий: {ProcessName}");

        // With no outcomes, only the heading line is returned and the guidance is left out.
        if (Outcomes.Count > 0)
        {
            sb.AppendLine("Прошлые рекомендации и результаты:");
            foreach (var outcome in Outcomes)
            {
                // The metric part appears only when both values exist. For example, 12.34 and 8
                // render as "(Name: 12.3 → 8.0)".
                var metricChange = outcome.MetricBefore.HasValue && outcome.MetricAfter.HasValue
                    ? $" ({outcome.MetricName}: {outcome.MetricBefore.Value:F1} → {outcome.MetricAfter.Value:F1})"
                    : "";

                // A user-confirmed ROI takes precedence over the AI estimate. With neither,
                // nothing is appended.
                var roiStr = outcome.UserConfirmedRoi.HasValue
                    ? $" ROI: ${outcome.UserConfirmedRoi.Value:N0}"
                    : outcome.AiEstimatedRoi.HasValue
                        ? $" ROI (оценка): ${outcome.AiEstimatedRoi.Value:N0}"
                        : "";

                sb.AppendLine($"- [{outcome.Status}] {outcome.Recommendation}{metricChange}{roiStr}");
            }
            // The guidance refers to the statuses Completed, InProgress and Rejected, matching the
            // bracketed Status values printed above.
            sb.AppendLine("Указания:");
            sb.AppendLine("- Если действие уже пробовалось (Completed) и не помогло — предложи альтернативу");
            sb.AppendLine("- Если действие InProgress — не дублируй рекомендацию");
            sb.AppendLine("- Если действие Rejected — не предлагай повторно");
        }

        return sb.ToString();
    }
}
