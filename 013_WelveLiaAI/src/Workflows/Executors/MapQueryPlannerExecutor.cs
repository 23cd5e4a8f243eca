/*
 * Turns a user question into a DataCollectionPlan by prompting a planner agent. The input is typed
 * as object and can be a UserQuery on the first run or a ValidationResult on a retry. Any other
 * input is rebuilt from the stored "workflow_state". Only a UserQuery input writes a fresh
 * workflow_state with the retry counter at zero. On retries, the counter the validator maintains
 * is left untouched. Earlier attempts read from "previous_attempts" are listed in the prompt. A
 * reply that is not valid JSON, or is a JSON null, falls back to a summary-only plan.
 */
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Workflows.Models;
using System.Text.Json;

namespace WelveLia.AI.Workflows.Executors;

/// <summary>
/// Executor для планирования сбора данных из Process Map.
/// Решает какие Tools вызывать и с какими параметрами.
/// </summary>
public sealed class MapQueryPlannerExecutor : Executor<object, DataCollectionPlan>
{
    private readonly AIAgent _plannerAgent;
    private readonly ILogger<MapQueryPlannerExecutor> _logger;

    public MapQueryPlannerExecutor(
        AIAgent plannerAgent,
        ILogger<MapQueryPlannerExecutor> logger)
        : base("MapQueryPlanner")
    {
        _plannerAgent = plannerAgent;
        _logger = logger;
    }

    public override async ValueTask<DataCollectionPlan> HandleAsync(
        object input,
        IWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Извлечь UserQuery из input (может быть UserQuery или ValidationResult)
            var userQuery = input as UserQuery;
            // Input that is a UserQuery is used directly, and every other input is mapped onto a
            // UserQuery before planning.
            if (userQuery == null)
            {
                // On the retry path the question and map id come from the validator's collected
                // data, and both ids are set to Guid.Empty. The empty ids never reach state,
                // because state is written only when the input is a UserQuery.
                if (input is ValidationResult valResult)
                {
                    // Retry: собрать данные с alternative strategy
                    userQuery = new UserQuery
                    {
                        Question = valResult.CollectedData.OriginalQuestion,
                        MapId = valResult.CollectedData.Plan.MapId,
                        SessionId = Guid.Empty,
                        MessageId = Guid.Empty
                    };
                }
                else
                {
                    // Input of any other type needs an existing workflow state. If the state is
                    // missing, the InvalidOperationException is logged by the outer catch and
                    // rethrown.
                    var state = await context.ReadStateAsync<WorkflowState>(
                        "workflow_state", "ProcessMapWorkflow", cancellationToken)
                        ?? throw new InvalidOperationException("Workflow state not found");

                    userQuery = new UserQuery
                    {
                        Question = state.OriginalQuestion,
                        MapId = state.MapId,
                        SessionId = state.SessionId,
                        MessageId = state.MessageId
                    };
                }
            }

            _logger.LogInformation(
                "Planning data collection. Question: {Question}, MapId: {MapId}",
                userQuery.Question,
                userQuery.MapId);
            // Сохранить в state (только при первом запуске)
            if (input is UserQuery)
            {
                // A null map id is stored as an empty string. This new state replaces any earlier
                // one, so RetryCount starts over at 0 for each new question.
                var state = new WorkflowState
                {
                    OriginalQuestion = userQuery.Question,
                    MapId = userQuery.MapId ?? string.Empty,
                    SessionId = userQuery.SessionId,
                    MessageId = userQuery.MessageId,
                    RetryCount = 0
                };
                await context.QueueStateUpdateAsync("workflow_state", state, "ProcessMapWorkflow", cancellationToken);
            }
            // Попробовать прочитать предыдущие попытки из state
            var previousAttempts = await context.ReadStateAsync<List<string>>("previous_attempts", "ProcessMapWorkflow", cancellationToken)
                ?? new List<string>();

            // Build planning prompt
            var planningPrompt = BuildPlanningPrompt(userQuery, previousAttempts);
            // When no "previous_attempts" entry exists, the list is empty and the prompt leaves
            // out the previous-attempts block entirely.
            var response = await _plannerAgent.RunAsync(planningPrompt, cancellationToken: cancellationToken);

            // Parse plan
            DataCollectionPlan? plan;
            try
            {
                // Only JsonException is handled here. Other deserialization errors go to the outer
                // catch.
                plan = JsonSerializer.Deserialize<DataCollectionPlan>(response.Text);
            }
            catch (JsonException)
            {
                plan = null;
            }

            // null comes from a literal null reply or from unparsable text; both reach this
            // summary-only plan.
            if (plan == null)
            {
                // The fallback plan sets summary on and filtering off, and carries over the map id
                // and question. Every property it does not set keeps its type default.
                _logger.LogWarning("Failed to parse plan from agent response");
                // Fallback: базовый план
                plan = new DataCollectionPlan
                {
                    MapId = userQuery.MapId ?? string.Empty,
                    NeedsSummary = true,
                    NeedsFiltering = false,
                    Reasoning = "Default plan: get map summary",
                    OriginalQuestion = userQuery.Question
                };
            }

            _logger.LogInformation(
                "Plan created. NeedsSummary: {NeedsSummary}, NeedsFiltering: {NeedsFiltering}",
                plan.NeedsSummary,
                plan.NeedsFiltering);

            // The returned plan's MapId and OriginalQuestion come from the agent's JSON when
            // parsing succeeds, so they can differ from the incoming query.
            return plan;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating data collection plan");
            throw;
        }
    }

    /// <summary>
    /// With attempts ["a", "b"], the conditional block renders "PREVIOUS ATTEMPTS (2):\n1. a\n2.
    /// b\n". An empty list renders nothing. A null MapId shows "Not specified" in the header line,
    /// but interpolates as empty inside the JSON template.
    /// </summary>
    private static string BuildPlanningPrompt(UserQuery userQuery, List<string> previousAttempts)
    {
        return $$"""
            You are a data collection planner for process map analysis.

            USER QUESTION: "{{userQuery.Question}}"
            MAP ID: {{userQuery.MapId ?? "Not specified"}}

            {{(previousAttempts.Count > 0 ? $"PREVIOUS ATTEMPTS ({previousAttempts.Count}):\n{string.Join("\n", previousAttempts.Select((attempt, index) => $"{index + 1}. {attempt}"))}\n" : "")}}

            AVAILABLE TOOLS:
            1. GetMapSummary - lightweight overview (element count, types)
            2. GetElementsByType - filtered element list (by type/name)
            3. GetElementDetails - detailed info for specific elements
            4. GetConnectorsByElement - connections for an element

            YOUR TASK: Create a data collection plan as JSON:

            {
              "map_id": "{{userQuery.MapId}}",
              "needs_summary": true/false,
              "needs_filtering": true/false,
              "element_type_filter": "Task|Gateway|Event|null",
              "name_filter": "keyword or null",
              "needs_specific_details": true/false,
              "specific_element_ids": ["id1", "id2"] or null,
              "reasoning": "Why this plan",
              "original_question": "{{userQuery.Question}}"
            }

            STRATEGY:
            - For "overview" questions → needs_summary: true only
            - For "specific element" questions → needs_filtering: true with filters
            - For "how it works" questions → needs_filtering: true + needs_specific_details: true
            - If previous attempts failed → try different filtering strategy

            Return ONLY valid JSON, no markdown.
            """;
    }
}
