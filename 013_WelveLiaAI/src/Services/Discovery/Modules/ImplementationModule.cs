/*
 * Turns the insights found by discovery into action requests by asking a language model which
 * actions to take and passing the accepted ones to the action dispatcher. ProcessAsync needs a
 * process map id in the context and calls DecideAndDispatchAsync. That method builds the prompt
 * with BuildPromptAsync, drops suggestions whose type no executor handles, forces approval when
 * the process's observability mode forbids autonomous actions, and dispatches the rest. The
 * dispatched requests are stored under "action.requests". Every path, including a caught
 * exception, ends by emitting ActionsDispatched, so the pipeline moves on.
 */
using System.Text;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Discovery.Actions;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Принятие решений о действиях на основе сгенерированных insights.
/// Реагирует на <c>InsightsGenerated</c>, оценивает insights и решает, какие действия
/// нужно выполнить (изменить агента, кэшировать, создать тест, эскалировать и т.д.).
/// </summary>
public sealed class ImplementationModule(
    AiDbContext dbContext,
    ILLMService llmService,
    IActionDispatcher dispatcher,
    IEnumerable<IActionExecutor> executors,
    ILogger<ImplementationModule> logger) : IDiscoveryModule
{
    public string Name => "Implementation";

    public string Purpose =>
        "Принять решения о действиях на основе insights и выполнить их через Action Framework";

    public IReadOnlyList<string> ReactsTo => ["InsightsGenerated"];
    public IReadOnlyList<string> Produces => ["ActionsDispatched"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        try
        {
            var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");
            // GetValueOrDefault gives Guid.Empty when the key is absent, so a missing map skips
            // decision-making and leaves "action.requests" unset.
            if (pigMapId == Guid.Empty)
            {
                logger.LogWarning("PigMapId не найден — пропускаем генерацию действий");
                return [Signal.Create("ActionsDispatched", context.Id)];
            }

            var dispatched = await DecideAndDispatchAsync(context, pigMapId, cancellationToken);

            // An empty list is stored when the model proposes nothing or its call fails; the key
            // stays unset only on the missing-map path or after an exception.
            context.Set<IReadOnlyList<PigActionRequest>>("action.requests", dispatched);
        }
        catch (Exception ex)
        {
            // Exceptions from the observability query or the dispatcher land here and are logged,
            // and the signal below is still returned.
            logger.LogError(ex, "Непредвиденная ошибка в ImplementationModule.ProcessAsync");
        }

        return [Signal.Create("ActionsDispatched", context.Id)];
    }

    private async Task<List<PigActionRequest>> DecideAndDispatchAsync(
        DiscoveryContext context, Guid pigMapId, CancellationToken cancellationToken)
    {
        // Declared outside the try so that the model's answer can be used after the catch has
        // dealt with prompt and model failures.
        string userPrompt;
        ActionRequestDto[] actionDtos;

        try
        {
            userPrompt = await BuildPromptAsync(context, pigMapId, cancellationToken);

            const string systemPrompt =
                "Ты аналитик-автоматизатор бизнес-процессов. " +
                "На основе insights прими решения о действиях. " +
                "Отвечай строго в JSON формате.";

            // These are extra request options asking for a JSON object reply. No schema is passed,
            // so the reply's shape is set only by the instructions in the prompt.
            var responseFormat = new Dictionary<string, object?>
            {
                ["response_format"] = new { type = "json_object" }
            };

            var result = await llmService.CompleteStructured<ActionResponseWrapper>(
                userPrompt, systemPrompt, schema: null, responseFormat, cancellationToken);

            // A null result becomes an empty array, which the length check below treats as no
            // action being needed.
            actionDtos = result?.Actions ?? [];
        }
        catch (Exception ex)
        {
            // A failure while building the prompt or calling the model yields an empty list
            // instead of propagating, so nothing is dispatched.
            logger.LogWarning(ex, "Ошибка LLM при генерации действий — возвращаем пустой список");
            return [];
        }

        if (actionDtos.Length == 0)
        {
            logger.LogInformation("LLM не предложил действий — ситуация не требует вмешательства");
            return [];
        }

        // Only action types declared by a registered executor are accepted. The set uses the
        // default ordinal, case-sensitive string comparison, so a type that differs only in letter
        // case is rejected.
        var knownTypes = executors.Select(executor => executor.ActionType).ToHashSet();

        var requests = new List<PigActionRequest>();

        foreach (var dto in actionDtos)
        {
            if (!knownTypes.Contains(dto.ActionType))
            {
                logger.LogWarning("LLM предложил неизвестный ActionType: {ActionType} — пропускаем", dto.ActionType);
                continue;
            }

            // Parameters are kept as their JSON serialization. RelatedInsightId becomes null when
            // the model's id is missing or is not a valid Guid, for example the string "null".
            var request = new PigActionRequest
            {
                ProcessMapId = pigMapId,
                DiscoveryContextId = context.Id,
                ActionType = dto.ActionType,
                Reasoning = dto.Reasoning,
                ParametersJson = JsonSerializer.Serialize(dto.Parameters),
                RelatedInsightId = Guid.TryParse(dto.RelatedInsightId, out var insightGuid) ? insightGuid : null
            };

            requests.Add(request);
        }

        // If every suggestion was rejected, neither the observability lookup nor the dispatcher is
        // called.
        if (requests.Count == 0)
        {
            return [];
        }

        var businessProcessObservability = await dbContext.BusinessProcesses
            .Where(bp => bp.Id == context.BusinessProcessId)
            .Select(bp => bp.Observability)
            .FirstOrDefaultAsync(cancellationToken);

        // In a mode that forbids autonomous actions, every request is set to the "Approve" tier
        // before dispatch. Otherwise each request keeps the tier it was created with.
        if (!ObservabilityMode.AllowsAutonomousActions(businessProcessObservability))
        {
            foreach (var request in requests)
            {
                request.Tier = "Approve";
            }

            logger.LogInformation(
                "ImplementationModule: BusinessProcessId={BusinessProcessId} в режиме {Mode} — все {Count} действий ставятся в очередь подтверждения",
                context.BusinessProcessId,
                businessProcessObservability,
                requests.Count);
        }

        // The count that is logged and the list that is returned both come from the dispatcher's
        // result rather than from the requests built above.
        var dispatched = await dispatcher.DispatchAsync(requests, cancellationToken);

        logger.LogInformation(
            "Диспетчеризовано {Count} действий для ProcessMap {MapId}",
            dispatched.Count, pigMapId);

        // Copies the dispatcher's result into a new List to match the return type.
        return [..dispatched];
    }

    // -------------------------------------------------------------------------
    // internal hook
    // -------------------------------------------------------------------------

    internal async Task<string> BuildPromptAsync(
         DiscoveryContext context, Guid pigMapId, CancellationToken cancellationToken)
    {
        // Assembles the user prompt in Russian from four parts in a fixed order: current insights,
        // already active actions, available action types with their parameters, and the response
        // rules with the expected JSON shape.
        var builder = new StringBuilder();
        builder.AppendLine("Данные для принятия решений о действиях:");
        builder.AppendLine();

        // With no insights in the context, this section is omitted and the prompt still lists
        // active actions, executors and rules.
        var insights = context.Get<IReadOnlyList<PigInsight>>("insight.results");

        if (insights is { Count: > 0 })
        {
            // Ranks Critical as 3, Warning as 2 and any other severity as 1, then keeps the first
            // 20. OrderByDescending is stable, so insights of equal rank keep their context order.
            // For example, with 25 insights of which 5 are Critical and 4 are Warning, all 9 come
            // first, followed by 11 of the rest, and the header reads "20 из 25".
            var sortedInsights = insights
                .OrderByDescending(insight => insight.Severity == "Critical"
                    ? 3
                    : insight.Severity == "Warning"
                        ? 2
                        : 1)
                .Take(20)
                .ToList();

            builder.AppendLine($"## Текущие insights ({sortedInsights.Count} из {insights.Count}):");
            foreach (var insight in sortedInsights)
            {
                builder.AppendLine($"  - [{insight.Severity}] [{insight.Category}] " +
                                   $"{insight.Title}: {insight.Description} (Id: {insight.Id})");
            }
            builder.AppendLine();
        }

        // Only Pending and Executed requests for this map count as active. The 20 newest by
        // CreatedAt are shown so the prompt can tell the model not to repeat them.
        var activeActions = await dbContext.PigActionRequests
            .Where(action => action.ProcessMapId == pigMapId &&
                             (action.Status == "Pending" || action.Status == "Executed"))
            .OrderByDescending(action => action.CreatedAt)
            .Take(20)
            .ToListAsync(cancellationToken);

        if (activeActions.Count > 0)
        {
            builder.AppendLine($"## Уже активные действия ({activeActions.Count}):");
            foreach (var action in activeActions)
            {
                builder.AppendLine($"  - [{action.Status}] {action.ActionType}: {action.Reasoning} " +
                                   $"(InsightId: {action.RelatedInsightId})");
            }
            builder.AppendLine();
            builder.AppendLine("НЕ предлагай действия, дублирующие уже активные.");
            builder.AppendLine();
        }

        builder.AppendLine("## Доступные типы действий:");
        // Each registered executor is listed with its default tier and parameter description. This
        // is the same executor set that filters the model's answer in DecideAndDispatchAsync.
        foreach (var executor in executors)
        {
            builder.AppendLine($"  - **{executor.ActionType}** (tier: {executor.DefaultTier}): {executor.Description}");
            builder.AppendLine($"    Параметры: {executor.ParametersDescription}");
        }
        builder.AppendLine();

        // The fields requested here correspond to the ActionRequestDto members read in
        // DecideAndDispatchAsync: ActionType, Reasoning, Parameters and RelatedInsightId.
        // Parameter values are asked for as strings.
        builder.AppendLine(
            """
            ## Правила:
            - Предлагай действия ТОЛЬКО если insight имеет severity Warning или Critical
            - Для каждого действия ОБЯЗАТЕЛЬНО укажи reasoning — почему именно это действие
            - НЕ дублируй уже активные действия
            - Если ситуация не требует вмешательства — верни пустой массив в actions
            - Указывай relatedInsightId для связи действия с insight
            - НЕ оборачивай ответ в markdown блоки (```json)

            Ответь ТОЛЬКО валидным JSON объектом вида {"actions": [...]}.
            Каждый элемент массива actions содержит:
            - actionType: один из доступных типов действий
            - reasoning: обоснование решения на русском языке
            - parameters: объект с параметрами действия (ключ-значение, все строки)
            - relatedInsightId: ID insight, породившего это действие (строка или null)
            """);

        return builder.ToString();
    }
}
