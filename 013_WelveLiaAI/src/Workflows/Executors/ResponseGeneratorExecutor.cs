/*
 * Produces the final answer from a ValidationResult that already carries the collected data. It
 * prompts the response agent for a Russian answer and wraps the reply text in a FinalResponse.
 * Session and message ids and the retry count come from the shared "workflow_state". When that
 * state is absent, a new WorkflowState with its defaults is used instead. Four reasoning steps
 * summarise the question, the data sources used, the validation reason and the retry count. Errors
 * are logged and rethrown.
 */
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Workflows.Models;

namespace WelveLia.AI.Workflows.Executors;

/// <summary>
/// Executor для генерации финального ответа пользователю
/// </summary>
public sealed class ResponseGeneratorExecutor : Executor<ValidationResult, FinalResponse>
{
    private readonly AIAgent _responseAgent;
    private readonly ILogger<ResponseGeneratorExecutor> _logger;

    public ResponseGeneratorExecutor(
        AIAgent responseAgent,
        ILogger<ResponseGeneratorExecutor> logger)
        : base("ResponseGenerator")
    {
        _responseAgent = responseAgent;
        _logger = logger;
    }

    public override async ValueTask<FinalResponse> HandleAsync(
        ValidationResult validationResult,
        IWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Generating final response");

            // validationResult уже содержит collectedData, который содержит все предыдущие результаты
            var collectedData = validationResult.CollectedData;

            // Build response prompt
            var responsePrompt = BuildResponsePrompt(
                collectedData,
                validationResult);

            // The agent is called before state is read, so a missing state never stops an answer
            // from being generated.
            var response = await _responseAgent.RunAsync(responsePrompt, cancellationToken: cancellationToken);

            // Build final response
            var state = await context.ReadStateAsync<WorkflowState>(
                "workflow_state", "ProcessMapWorkflow", cancellationToken)
                ?? new WorkflowState();

            // Step 2 names only the sources that are non-null. For example, summary and details
            // without filtering give "Summary Details". Step 4 reports the stored retry count,
            // which the validator raised once per insufficient verdict before the limit.
            var finalResponse = new FinalResponse
            {
                Answer = response.Text,
                SessionId = state.SessionId,
                MessageId = state.MessageId,
                ReasoningSteps = new List<string>
                {
                    $"1. Analyzed question: {collectedData.OriginalQuestion}",
                    $"2. Collected data: {(collectedData.MapSummary != null ? "Summary " : "")}{(collectedData.FilteredElements != null ? "Elements " : "")}{(collectedData.ElementDetails != null ? "Details" : "")}",
                    $"3. Validated sufficiency: {validationResult.Reason}",
                    $"4. Generated response with {state.RetryCount} planning iterations"
                }
            };

            // The logged length is the character count of the agent's reply text.
            _logger.LogInformation(
                "Response generated. Length: {Length}, Retries: {Retries}",
                finalResponse.Answer.Length,
                state.RetryCount);

            return finalResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating response");
            throw;
        }
    }

    /// <summary>
    /// Builds the response prompt. A single `$` suffices because the template has no literal
    /// braces. The missing-info line is empty when the list is null or has no items.
    /// </summary>
    private static string BuildResponsePrompt(
        DataCollectionResult collectedData,
        ValidationResult validationResult)
    {
        return $"""
            You are a helpful AI assistant for WelveLia process maps.

            USER QUESTION: "{collectedData.OriginalQuestion}"

            COLLECTED DATA:
            {collectedData.CollectedDataSummary}

            VALIDATION RESULT:
            - Data sufficient: {validationResult.IsSufficient}
            - Reason: {validationResult.Reason}
            {(validationResult.MissingInformation?.Count > 0 ? "- Missing info: " + string.Join(", ", validationResult.MissingInformation) : "")}

            YOUR TASK: Provide a comprehensive, helpful answer in Russian based on collected data.

            GUIDELINES:
            - Answer directly and clearly
            - Use bullet points for structure
            - Reference specific elements from data
            - If data is incomplete: acknowledge what's missing but answer with what you have
            - Be professional and friendly
            - Always answer in Russian language

            Generate your response now:
            """;
    }
}
