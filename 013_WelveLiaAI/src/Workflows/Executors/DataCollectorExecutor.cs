/*
 * Runs a data collection plan against the process map analysis tool, calling only the tool methods
 * whose plan flags are set, in the fixed order summary, filtered elements, element details. Each
 * tool result is stored on its own property of the result and is also appended under a heading to
 * one shared text buffer. That buffer becomes the combined summary that later prompts read. The
 * result is queued as workflow state under "last_collected_data" in the "ProcessMapWorkflow" scope
 * and returned. Any failure is logged and rethrown unchanged.
 */
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Tools;
using WelveLia.AI.Workflows.Models;
using System.Text;

namespace WelveLia.AI.Workflows.Executors;

/// <summary>
/// Executor для сбора данных из Process Map Tools
/// </summary>
public sealed class DataCollectorExecutor : Executor<DataCollectionPlan, DataCollectionResult>
{
    private readonly ProcessMapAnalysisTool _analysisTool;
    private readonly ILogger<DataCollectorExecutor> _logger;

    public DataCollectorExecutor(
        ProcessMapAnalysisTool analysisTool,
        ILogger<DataCollectorExecutor> logger)
        : base("DataCollector")
    {
        _analysisTool = analysisTool;
        _logger = logger;
    }

    public override async ValueTask<DataCollectionResult> HandleAsync(
        DataCollectionPlan plan,
        IWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Executing data collection plan. MapId: {MapId}",
                plan.MapId);

            // The plan and its question are copied onto the result so that later executors can get
            // the question and map id without the plan object.
            var result = new DataCollectionResult
            {
                Plan = plan,
                OriginalQuestion = plan.OriginalQuestion
            };

            var summaryBuilder = new StringBuilder();

            // Шаг 1: Получить обзор карты если нужно
            if (plan.NeedsSummary)
            {
                _logger.LogDebug("Collecting map summary");
                result.MapSummary = await _analysisTool.GetMapSummary(plan.MapId, cancellationToken);
                summaryBuilder.AppendLine("=== Map Summary ===");
                summaryBuilder.AppendLine(result.MapSummary);
                summaryBuilder.AppendLine();
            }

            // Шаг 2: Фильтрация элементов
            if (plan.NeedsFiltering)
            {
                _logger.LogDebug(
                    "Collecting filtered elements. TypeFilter: {TypeFilter}, NameFilter: {NameFilter}",
                    plan.ElementTypeFilter,
                    plan.NameFilter);

                // The literal 50 is passed as the tool's fourth argument on every call, whatever
                // the plan says.
                result.FilteredElements = await _analysisTool.GetElementsByType(
                    plan.MapId,
                    plan.ElementTypeFilter,
                    plan.NameFilter,
                    50,
                    cancellationToken);

                summaryBuilder.AppendLine("=== Filtered Elements ===");
                summaryBuilder.AppendLine(result.FilteredElements);
                summaryBuilder.AppendLine();
            }

            // Шаг 3: Детали конкретных элементов
            if (plan.NeedsSpecificDetails && plan.SpecificElementIds?.Count > 0)
            {
                // This step runs only when the flag is set and the id list is non-null and
                // non-empty, because `?.Count > 0` is false for null. A plan that sets the flag
                // with no ids skips the step and leaves ElementDetails unset.
                _logger.LogDebug(
                    "Collecting element details for {Count} elements",
                    plan.SpecificElementIds.Count);

                // GetElementDetails принимает список через запятую
                var elementIdsStr = string.Join(",", plan.SpecificElementIds);
                // With ids ["t1", "t2"] the tool receives the single string "t1,t2".
                result.ElementDetails = await _analysisTool.GetElementDetails(
                    plan.MapId,
                    elementIdsStr,
                    cancellationToken);

                summaryBuilder.AppendLine("=== Element Details ===");
                summaryBuilder.AppendLine(result.ElementDetails);
                summaryBuilder.AppendLine();
            }

            // If no flag is set, the summary is an empty string, and the validator and response
            // prompts then show no collected data.
            result.CollectedDataSummary = summaryBuilder.ToString();

            // Save collected data to state
            await context.QueueStateUpdateAsync("last_collected_data", result, "ProcessMapWorkflow", cancellationToken);

            _logger.LogInformation("Data collection completed successfully");

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during data collection");
            // `throw;` keeps the original stack trace, so the workflow host sees the tool's own
            // exception and not a wrapper.
            throw;
        }
    }
}
