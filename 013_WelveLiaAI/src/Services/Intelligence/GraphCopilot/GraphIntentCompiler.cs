/*
 * Turns a user's free-text request about a process graph into a checked GraphIntent by asking a
 * chat model for a structured GraphIntentDto. CompileAsync gets a chat client from the factory and
 * sends a fixed system prompt plus a user prompt built from the utterance, the field descriptions
 * and the current snapshot. It then passes the returned DTO through GraphFilterRegistry.Validate.
 * An empty request, a failed client, a model error, a null DTO or an intent without changes each
 * returns early with Understood false and a user-facing reason. Only a validated intent that has
 * changes comes back as understood.
 */
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.GraphCopilot;

/// <summary>LLM-компилятор реплики пользователя → <see cref="GraphIntent"/> над управляемыми полями графа.</summary>
public sealed class GraphIntentCompiler(
    IAiServiceFactory aiServiceFactory,
    ILogger<GraphIntentCompiler> logger) : IGraphIntentCompiler
{
    // Маленький выход (несколько полей) — уменьшаем окно генерации, чтобы не гадать до тайм-аута шлюза.
    private const int MaxOutputTokens = 500;

    /// <summary>
    /// Handed with MaxOutputTokens to the structured call, so one request waits at most 30 seconds.
    /// </summary>
    private static readonly TimeSpan LlmTimeout = TimeSpan.FromSeconds(30);

    private const string SystemPrompt =
        "Ты — помощник управления графом процесса (process mining). Преобразуй запрос пользователя в JSON-патч управляемых полей графа по заданной схеме. " +
        "Меняй ТОЛЬКО то, что явно просят; остальные поля оставляй null. Всегда заполняй narration (1 фраза человеку: что изменил и зачем) и rationale (короткое обоснование). Возвращай СТРОГО JSON-объект, без markdown и пояснений.";

    /// <summary>
    /// The same context drives both the field list shown to the model and the later validation, so
    /// the model is offered exactly the fields that are checked.
    /// </summary>
    public async Task<GraphIntentResult> CompileAsync(string utterance, GraphSnapshot snapshot, GraphFieldContext context, CancellationToken cancellationToken)
    {
        // Blank or whitespace-only text is rejected before a client is created, so no model call
        // is spent on it.
        if (string.IsNullOrWhiteSpace(utterance))
            return new GraphIntentResult(new GraphIntent(), false, "Пустой запрос.");

        IChatClient? chatClient;
        try
        {
            // A thrown error here is reported as "unavailable", while a null client below means no
            // model is configured; the two cases get different messages.
            chatClient = await aiServiceFactory.CreateChatClientAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "GraphIntentCompiler: не удалось создать chat-client");
            return new GraphIntentResult(new GraphIntent(), false, "ИИ недоступен — попробуйте позже.");
        }

        if (chatClient == null)
            return new GraphIntentResult(new GraphIntent(), false, "ИИ не настроен — задайте модель в разделе «Управление процессами → AI Ассистент».");

        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, SystemPrompt),
            new(ChatRole.User, BuildUserPrompt(utterance, snapshot, context)),
        };

        GraphIntentDto? dto;
        try
        {
            // Any exception from this call, a timeout included, is logged together with the
            // utterance and turned into a request to rephrase.
            dto = await StructuredChatCompletion.CompleteAsync<GraphIntentDto>(chatClient, messages, LlmTimeout, MaxOutputTokens, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "GraphIntentCompiler: срыв LLM для запроса «{Utterance}»", utterance);
            return new GraphIntentResult(new GraphIntent(), false, "Не удалось обработать запрос — попробуйте переформулировать.");
        }

        if (dto == null)
            return new GraphIntentResult(new GraphIntent(), false, "Модель не вернула результат — переформулируйте запрос.");

        // Validation returns the kept intent plus the parts it dropped.
        var validation = GraphFilterRegistry.Validate(dto, context);
        if (!validation.Intent.HasChanges)
        {
            // With two dropped parts A and B, the reason reads "…(отброшено: A; B)."; with none
            // dropped, a generic request to clarify is given.
            var reason = validation.Dropped.Count > 0
                ? "Не понял, что отфильтровать (отброшено: " + string.Join("; ", validation.Dropped) + ")."
                : "Не понял, что изменить на графе — уточните запрос.";
            return new GraphIntentResult(validation.Intent, false, reason);
        }

        // Partial drops do not fail the request; they are only logged, and the remaining changes
        // are returned as understood.
        if (validation.Dropped.Count > 0)
            logger.LogInformation("GraphIntentCompiler: часть полей отброшена при валидации: {Dropped}", string.Join("; ", validation.Dropped));

        return new GraphIntentResult(validation.Intent, true, null);
    }

    /// <summary>
    /// Builds the prompt in this order: the quoted utterance, the registry's field description, the
    /// current graph values, and then hints that map common phrases to field values.
    /// </summary>
    private static string BuildUserPrompt(string utterance, GraphSnapshot snapshot, GraphFieldContext context)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Запрос пользователя к графу процесса:");
        sb.AppendLine($"\"{utterance}\"");
        sb.AppendLine();
        sb.Append(GraphFilterRegistry.GetFieldsDescription(context));

        sb.AppendLine();
        sb.AppendLine("Текущее состояние графа (относительные запросы считай от него):");
        sb.AppendLine($"  colorBy={snapshot.ColorBy}, durationStat={snapshot.DurationStat}, " +
                      $"slaStat={snapshot.SlaStat}, edgeTimeStat={snapshot.EdgeTimeStat}, layout={snapshot.Layout}");
        sb.AppendLine($"  nodeCoverage={snapshot.NodeCoverage}, edgeCoverage={snapshot.EdgeCoverage}, " +
                      $"showHotOnly={snapshot.ShowHotOnly}, showLabels={snapshot.ShowLabels}");
        // A null Perspective prints as "standard". The window is printed as TimeFrom..TimeTo only
        // when TimeFrom is set; TimeTo alone is not checked.
        sb.AppendLine($"  perspective={snapshot.Perspective ?? "standard"}, окно={(snapshot.TimeFrom == null ? "не задано" : $"{snapshot.TimeFrom}..{snapshot.TimeTo}")}, periodScope={snapshot.PeriodScope}");
        sb.AppendLine();
        // The hints give concrete targets, such as "remove rare" lowering nodeCoverage to 80 and
        // "show everything" setting both coverages to 100.
        sb.AppendLine("nodeCoverage/edgeCoverage — % покрытия объёма (100=весь процесс; меньше = связное ядро, граф остаётся связным). " +
                      "Подсказки: «убрать редкие/шум/упростить» → снизить nodeCoverage (напр. 80); «показать всё» → nodeCoverage=100, edgeCoverage=100; " +
                      "«узкие места/где долго» → colorBy=bottleneck или duration; «переделки/повторы» → colorBy=rework; «частые пути» → colorBy=frequency; " +
                      "«отклонения от SLA / где нарушаем норматив / просрочки / handover / не укладываемся в SLA» → colorBy=sla (для хвоста «по P95 / в 95% кейсов» добавь slaStat=p95). " +
                      "Верни только JSON по полям выше.");

        return sb.ToString();
    }
}
