/*
 * Asks an AI agent whether the collected data is enough to answer the question and parses its JSON
 * reply into a ValidationResult. The verdict is then merged with the retry counter kept in the
 * shared "workflow_state". A reply that cannot be parsed counts as sufficient. When the data is
 * insufficient and retries remain, the executor increments the counter, records a short excerpt of
 * the data, and queues the updated state. Once the limit is reached, it forces the verdict to
 * sufficient. The returned result carries the collected data, so the next executor can work from
 * it without reading state again.
 */
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Workflows.Models;
using System.Text.Json;

namespace WelveLia.AI.Workflows.Executors;

/// <summary>
/// Executor для валидации достаточности собранных данных
/// </summary>
public sealed class DataValidatorExecutor : Executor<DataCollectionResult, ValidationResult>
{
    private readonly AIAgent _validatorAgent;
    private readonly ILogger<DataValidatorExecutor> _logger;

    public DataValidatorExecutor(
        AIAgent validatorAgent,
        ILogger<DataValidatorExecutor> logger)
        : base("DataValidator")
    {
        _validatorAgent = validatorAgent;
        _logger = logger;
    }

    public override async ValueTask<ValidationResult> HandleAsync(
        DataCollectionResult collectedData,
        IWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Validating collected data sufficiency");

            // Get current state
            var state = await context.ReadStateAsync<WorkflowState>(
                "workflow_state", "ProcessMapWorkflow", cancellationToken)
                ?? new WorkflowState();

            // Build validation prompt
            var validationPrompt = BuildValidationPrompt(collectedData, state);

            // The agent's reply text is expected to be bare JSON shaped like the template in the
            // prompt. It is parsed as is, with no markdown stripping.
            var response = await _validatorAgent.RunAsync(validationPrompt, cancellationToken: cancellationToken);

            // Parse validation result
            ValidationResult? validationResult;
            try
            {
                // Only JsonException is caught here. Any other failure reaches the outer catch and
                // is rethrown.
                validationResult = JsonSerializer.Deserialize<ValidationResult>(response.Text);
            }
            catch (JsonException)
            {
                validationResult = null;
            }

            // null comes from a reply that is the JSON literal null or from text that is not
            // JSON; both reach this fallback.
            if (validationResult == null)
            {
                _logger.LogWarning("Failed to parse validation result, assuming data is sufficient");
                validationResult = new ValidationResult
                {
                    IsSufficient = true,
                    Reason = "Validation parsing failed, proceeding with available data",
                    RetryCount = state.RetryCount
                };
            }

            // Set retry info from state
            validationResult.RetryCount = state.RetryCount;
            // The limit is checked against the counter before this pass increments it. With
            // MaxRetries 3: at RetryCount 2 the flag is false, so an insufficient verdict raises
            // the count to 3. On the next pass 3 >= 3 sets the flag, and the verdict is forced to
            // sufficient.
            validationResult.MaxRetriesReached = state.RetryCount >= state.MaxRetries;
            validationResult.CollectedData = collectedData;

            // Update state if insufficient
            if (!validationResult.IsSufficient && !validationResult.MaxRetriesReached)
            {
                // The increment comes first, so the first history entry is labelled "Attempt 1".
                // The returned result still holds the count read before the increment.
                state.RetryCount++;
                // The excerpt keeps at most 200 characters, so an 80-character summary is kept
                // whole. "..." is appended in every case.
                state.CollectedDataHistory.Add($"Attempt {state.RetryCount}: {collectedData.CollectedDataSummary[..Math.Min(200, collectedData.CollectedDataSummary.Length)]}...");
                // The change is only queued, so the new count and history entry take effect
                // through the workflow's state mechanism, not through this local object.
                await context.QueueStateUpdateAsync(
                    "workflow_state", state, "ProcessMapWorkflow", cancellationToken);

                _logger.LogWarning(
                    "Data insufficient, retry {RetryCount}/{MaxRetries}. Reason: {Reason}",
                    state.RetryCount,
                    state.MaxRetries,
                    validationResult.Reason);
            }
            else if (validationResult.IsSufficient)
            {
                _logger.LogInformation("Data sufficient, proceeding to response generation");
            }
            else
            {
                _logger.LogWarning("Max retries reached, proceeding with available data");
                // The agent's reason is also overwritten, so the response prompt and reasoning
                // steps report the retry limit instead of what was missing.
                validationResult.IsSufficient = true; // Force to response generation
                validationResult.Reason = $"Max retries ({state.MaxRetries}) reached. Answering with available data.";
            }

            return validationResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during data validation");
            throw;
        }
    }

    /// <summary>
    /// Builds the validation prompt. The `$$` raw string keeps the single braces of the JSON
    /// template literal, while `{{...}}` interpolates values. The three collection-plan lines print
    /// True or False, depending on whether each tool result is non-null.
    /// </summary>
    private static string BuildValidationPrompt(
        DataCollectionResult collectedData,
        WorkflowState state)
    {
        return $$"""
            You are a data sufficiency validator for process map Q&A.

            ORIGINAL QUESTION: "{{collectedData.OriginalQuestion}}"

            COLLECTED DATA:
            {{collectedData.CollectedDataSummary}}

            COLLECTION PLAN:
            - Summary collected: {{collectedData.MapSummary != null}}
            - Elements filtered: {{collectedData.FilteredElements != null}}
            - Details collected: {{collectedData.ElementDetails != null}}

            RETRY COUNT: {{state.RetryCount}}/{{state.MaxRetries}}

            YOUR TASK: Determine if collected data is SUFFICIENT to answer the question.

            Return JSON:
            {
              "is_sufficient": true/false,
              "reason": "Why sufficient or what's missing",
              "missing_information": ["detail1", "detail2"] or null,
              "suggested_next_steps": ["action1", "action2"] or null
            }

            RULES:
            - If data contains answer → is_sufficient: true
            - If critical information missing → is_sufficient: false with suggestions
            - If retry_count >= max_retries → is_sufficient: true (proceed with what we have)
            - Be specific in missing_information and suggested_next_steps

            Return ONLY valid JSON, no markdown.
            """;
    }
}
