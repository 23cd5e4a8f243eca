/*
 * Evaluates a monitoring directive by asking an LLM whether its free-text condition holds for the
 * current process data. EvaluateAsync rejects an empty SemanticPrompt, then calls BuildPrompt to
 * render the EvaluationContext as Markdown-style sections under the condition. The text goes to
 * the LLM service, which is asked for a SemanticEvalResultDto, and the answer is mapped to a
 * DirectiveEvalResult. A missing answer or any exception turns into a non-triggered result whose
 * reason text explains the failure, so callers always get a result object.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Tier 2: оценивает directive через LLM, пакуя полный контекст проекта в промпт.
/// </summary>
public sealed class SemanticDirectiveEvaluator : IDirectiveEvaluator
{
    private readonly ILLMService m_llmService;
    private readonly ILogger<SemanticDirectiveEvaluator> m_logger;

    public SemanticDirectiveEvaluator(
        ILLMService llmService,
        ILogger<SemanticDirectiveEvaluator> logger)
    {
        m_llmService = llmService;
        m_logger = logger;
    }

    public DirectiveTier SupportedTier => DirectiveTier.Tier2_Semantic;

    public async Task<DirectiveEvalResult> EvaluateAsync(
        PigDirective directive,
        EvaluationContext context,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace-only prompt is rejected before any LLM call, with a non-triggered
        // result and a reason.
        if (string.IsNullOrWhiteSpace(directive.SemanticPrompt))
        {
            return new DirectiveEvalResult(false, "SemanticPrompt пуст — невозможно оценить");
        }

        // Every exception raised while building the prompt or calling the LLM, cancellation
        // included, is caught below and turned into triggered=false.
        try
        {
            var prompt = BuildPrompt(directive.SemanticPrompt, context);
            var systemPrompt = "Ты аналитик бизнес-процессов. " +
                             "Оцени, сработало ли условие мониторинга на основе предоставленных данных. " +
                             "Отвечай строго в JSON.";

            // The DTO's property names match the triggered/reasoning/confidence keys requested at
            // the end of BuildPrompt.
            var dto = await m_llmService.CompleteStructured<SemanticEvalResultDto>(
                prompt, systemPrompt, cancellationToken: cancellationToken);

            if (dto is null)
            {
                m_logger.LogWarning("LLM вернул null для semantic eval directive '{Name}'", directive.Name);
                return new DirectiveEvalResult(false, "LLM не вернул результат");
            }

            m_logger.LogInformation(
                "Semantic eval directive '{Name}': triggered={Triggered}, confidence={Confidence:F2}",
                directive.Name, dto.Triggered, dto.Confidence);

            // Confidence is only logged above; the result carries just the triggered flag and the
            // model's reasoning.
            return new DirectiveEvalResult(dto.Triggered, dto.Reasoning);
        }
        catch (Exception ex)
        {
            m_logger.LogWarning(ex, "LLM ошибка при semantic eval directive '{Name}'", directive.Name);
            return new DirectiveEvalResult(false, $"LLM недоступен: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the user prompt: the condition, then one section per non-empty part of the context,
    /// then the task with the JSON fields to return. Sections with no data are left out entirely
    /// rather than printed empty.
    /// </summary>
    internal static string BuildPrompt(string semanticPrompt, EvaluationContext context)
    {
        var sb = new StringBuilder();

        sb.AppendLine("## Условие мониторинга:");
        sb.AppendLine(semanticPrompt);
        sb.AppendLine();

        sb.AppendLine("## Текущие данные процесса:");
        sb.AppendLine();

        /******Шаги процесса******/
        if (context.Steps.Count > 0)
        {
            sb.AppendLine($"### Шаги ({context.Steps.Count}):");
            // Steps are listed by StepOrder. For example, order 1 "Review" averaging 12.34 minutes
            // and pointing to "Approve" renders as "  - [1] Review: avg 12.3 мин -> Approve".
            foreach (var step in context.Steps.OrderBy(step => step.StepOrder))
            {
                // A null NextStepId marks a final step and gets the " (конечный)" suffix; an id
                // not found among the context's steps is shown as "unknown".
                var nextStepName = step.NextStepId is null
                    ? null
                    : context.Steps.FirstOrDefault(candidateStep => candidateStep.Id == step.NextStepId)?.Name ?? "unknown";
                var nextStepSuffix = nextStepName is not null ? $" -> {nextStepName}" : " (конечный)";
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  - [{0}] {1}: avg {2:F1} мин{3}",
                    step.StepOrder, step.Name, step.AvgDuration.TotalMinutes, nextStepSuffix));
            }
            sb.AppendLine();
        }

        /******Drift report******/
        if (context.DriftReport is not null)
        {
            sb.AppendLine("### Drift:");
            // The invariant culture keeps the decimal point as '.' whatever the server locale,
            // e.g. "Structural: 0.35".
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                         "  Structural: {0:F2}, " +
                         "Frequency: {1:F2}, " +
                         "Performance: {2:F2}",
                         context.DriftReport.StructuralDriftScore,
                         context.DriftReport.FrequencyDriftScore,
                         context.DriftReport.PerformanceDriftScore));
            sb.AppendLine();
        }

        /******Аномалии******/
        if (context.Anomalies.Count > 0)
        {
            // Only the first 20 anomalies in the context's own order are listed; the header shows
            // both counts, e.g. "(20 из 57)".
            var topAnomalies = context.Anomalies.Take(20).ToList();
            sb.AppendLine($"### Аномалии ({topAnomalies.Count} из {context.Anomalies.Count}):");
            foreach (var anomaly in topAnomalies)
            {
                sb.AppendLine($"  - [{anomaly.Severity}] {anomaly.Type}: {anomaly.Description}");
            }
            sb.AppendLine();
        }

        /******Варианты******/
        if (context.Variants.Count > 0)
        {
            // The first 10 variants and, below, the first 10 insights are taken as given; no
            // sorting is done here, so "top" depends on the order the context supplies.
            var topVariants = context.Variants.Take(10).ToList();
            sb.AppendLine($"### Варианты (топ {topVariants.Count}):");
            foreach (var variant in topVariants)
            {
                sb.AppendLine($"  - {variant.StepSequence}: {variant.CaseCount} кейсов");
            }
            sb.AppendLine();
        }

        /******Недавние insights (последние 10)******/
        if (context.RecentInsights.Count > 0)
        {
            var topInsights = context.RecentInsights.Take(10).ToList();
            sb.AppendLine($"### Недавние insights ({topInsights.Count}):");
            foreach (var insight in topInsights)
            {
                sb.AppendLine($"  - [{insight.Severity}] {insight.Title}: {insight.Description}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("## Задача:\r\n" +
                      "Определи, сработало ли условие мониторинга на основе текущих данных.\r\n" +
                      "Верни JSON:\r\n" +
                      "- triggered: true/false — сработало ли условие\r\n" +
                      "- reasoning: обоснование на русском языке\r\n" +
                      "- confidence: уверенность от 0.0 до 1.0");

        return sb.ToString();
    }
}

/// <summary>
/// DTO для структурированного ответа LLM при семантической оценке directive.
/// </summary>
public sealed class SemanticEvalResultDto
{
    /// <summary>
    /// Filled from the LLM's JSON; Reasoning defaults to an empty string when the model omits it.
    /// </summary>
    public bool Triggered { get; set; }
    public float Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
}
