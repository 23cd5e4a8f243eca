/*
 * Turns a free-text description into an abstract process graph by running a fixed chain of agents
 * obtained from ProcessMapAgentFactory: process analysis, step extraction, connection analysis,
 * role assignment and graph validation. Each prompt carries a language instruction and the earlier
 * results serialized as JSON, and each reply passes through ParseAgentResponse into a small
 * response class. A ProcessMapWorkflowState gathers participants, steps, connections and pools as
 * the phases run, and the final ProcessMapDto is built from it, with pool container steps added by
 * ApplyPoolAssignments. An unusable reply ends the run early with an error, while the analysis or
 * extraction phase may instead return a clarification question.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Agents;
using WelveLia.AI.Models;
using WelveLia.AI.Tools;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.AI.Workflows;

/// <summary>
/// Workflow для создания карты процесса через мультиагентную систему.
/// </summary>
public class ProcessMapCreationWorkflow
{
    /// <summary>
    /// Supplies a fresh set of agents on every CreateProcessMapAsync call; this class keeps no
    /// agent between runs.
    /// </summary>
    private readonly ProcessMapAgentFactory _agentFactory;
    private readonly ILogger<ProcessMapCreationWorkflow> _logger;

    public ProcessMapCreationWorkflow(
        ProcessMapAgentFactory agentFactory,
        ILogger<ProcessMapCreationWorkflow> logger)
    {
        _agentFactory = agentFactory;
        _logger = logger;
    }

    /// <summary>
    /// Создание карты процесса из описания пользователя.
    /// </summary>
    public async Task<ProcessMapCreationResult> CreateProcessMapAsync(
        string userRequest,
        string notation,
        string language,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Starting process map creation workflow. Request length: {Length}, Notation: {Notation}, Language: {Language}",
            userRequest.Length, notation, language);

        // Every early return hands back this object, so callers inspect Errors,
        // ClarificationQuestion and IsSuccess rather than catching exceptions, cancellation aside.
        var result = new ProcessMapCreationResult
        {
            IsSuccess = false,
            Errors = new List<string>()
        };

        try
        {
            // Holds the request inputs and collects each phase's output, so later prompts can
            // serialize earlier results.
            var workflowState = new ProcessMapWorkflowState
            {
                UserRequest = userRequest,
                Notation = notation,
                Language = language
            };

            #region Phase 1: Analysis

            _logger.LogInformation("Phase 1: Starting multi-agent analysis");

            // Create agents
            var plannerAgent = _agentFactory.CreatePlannerAgent();
            // Only the agents below are run in this method, one call each and in the order they
            // appear.
            var analysisAgent = _agentFactory.CreateProcessAnalysisAgent();
            var extractionAgent = _agentFactory.CreateStepExtractionAgent();
            var connectionAgent = _agentFactory.CreateConnectionAnalysisAgent();
            var roleAssignmentAgent = _agentFactory.CreateRoleAssignmentAgent();
            var validatorAgent = _agentFactory.CreateGraphValidatorAgent();

            // Determine language instruction
            var languageInstruction = language == "ru"
                ? "ВАЖНО: Все названия, описания и условия генерируй СТРОГО на русском языке."
                : $"IMPORTANT: Generate ALL names, descriptions and conditions in {language} language.";

            #region Analysis

            // Step 1: Process Analysis
            var analysisPrompt = $"{languageInstruction}\nОпредели намерение пользователя: пример или описание конкретного процесса. Для явно запрошенного примера подготовь полный учебный сценарий; для конкретного процесса используй только исходные сведения.\n{userRequest}";
            // The analysis agent decides whether the user asked for an illustrative example or
            // described a real process; its reply is turned into text with ToString and then
            // parsed.
            var analysisResponse = await analysisAgent.RunAsync(analysisPrompt, cancellationToken: ct);
            _logger.LogInformation("ProcessAnalysisAgent response received");

            // A null here means ParseAgentResponse found no JSON or could not deserialize it, and
            // the run stops with an error.
            var analysisData = ParseAgentResponse<ProcessAnalysisResponse>(analysisResponse.ToString());
            if (analysisData == null)
            {
                result.Errors.Add("Process analysis did not return a structured result.");
                return result;
            }

            // Only the value "example", compared case-insensitively (so "Example" matches),
            // selects the example path; the default "source" and any other value count as a
            // concrete process.
            var isExample = string.Equals(analysisData.RequestKind, "example", StringComparison.OrdinalIgnoreCase);
            // Later prompts read processDescription, which on the example path becomes the
            // agent-written scenario, while ExtractProcessName still uses the raw userRequest.
            var processDescription = userRequest;

            if (isExample)
            {
                // On the example path an empty or whitespace ExampleDescription is fatal, since no
                // source text would remain to extract steps from.
                if (string.IsNullOrWhiteSpace(analysisData.ExampleDescription))
                {
                    result.Errors.Add("Example preparation did not return a process description.");
                    _logger.LogWarning("Example preparation returned no description");
                    return result;
                }

                processDescription = analysisData.ExampleDescription;
                // The warning text follows the language code: "ru" gets Russian and any other
                // value gets English.
                result.Warnings.Add(language == "ru"
                    ? "Учебный пример: типовые участники и действия предложены по запросу пользователя."
                    : "Illustrative example: typical participants and actions were proposed at the user's request.");
            }
            else if (!string.IsNullOrWhiteSpace(analysisData.ClarificationQuestion))
            {
                // Only a concrete request can stop here; the result has no errors and IsSuccess
                // false, so callers tell a question apart from a failure by ClarificationQuestion.
                result.ClarificationQuestion = analysisData.ClarificationQuestion;
                return result;
            }

            // Null lists from the agent become empty lists, so the later JSON serialization and
            // Count calls never meet null.
            workflowState.Participants = analysisData.Participants ?? new List<ProcessParticipant>();
            workflowState.ProcessGoal = analysisData.Goal;
            workflowState.ProcessInputs = analysisData.Inputs ?? new List<string>();
            workflowState.ProcessOutputs = analysisData.Outputs ?? new List<string>();

            // Participants go onto the result now, so a run that fails in a later phase still
            // returns them.
            result.Participants = workflowState.Participants;
            _logger.LogInformation(
                "Process analysis complete. Participants: {Count}, RequestKind: {RequestKind}",
                workflowState.Participants.Count,
                isExample ? "example" : "source");

            #endregion

            #region Step Extraction

            // Step 2: Step Extraction
            var stepPrompt = $"""
                {languageInstruction}
                ВАЖНО: Извлеки ТОЛЬКО те шаги, которые явно описаны в тексте ниже. НЕ добавляй шагов от себя.

                Исходный текст процесса:
                {processDescription}

                Участники процесса:
                {System.Text.Json.JsonSerializer.Serialize(workflowState.Participants)}
                """;
            // The extraction prompt contains the process text and the participants as JSON, so the
            // agent can tie steps to known participants.
            var stepResponse = await extractionAgent.RunAsync(stepPrompt, cancellationToken: ct);
            _logger.LogInformation("StepExtractionAgent response received");

            var stepData = ParseAgentResponse<StepExtractionResponse>(stepResponse.ToString());
            // A missing Steps property is a parse failure and ends the run; an empty list is
            // handled separately below.
            if (stepData?.Steps == null)
            {
                result.Errors.Add("Step extraction did not return a structured result.");
                return result;
            }

            if (stepData.Steps.Count == 0)
            {
                _logger.LogWarning(
                    "Step extraction returned no actions. RequestKind={RequestKind}",
                    isExample ? "example" : "source");

                // Zero steps fails the example path outright, while a concrete request gets a
                // localized question asking for the actions, with no error recorded.
                if (isExample)
                {
                    result.Errors.Add("Step extraction did not return any steps for the prepared example.");
                }
                else
                {
                    result.ClarificationQuestion = language == "ru"
                        ? "Опишите основные действия процесса: кто их выполняет, в каком порядке и каким результатом процесс заканчивается?"
                        : "Describe the main actions: who performs them, in which order, and how the process ends.";
                }

                return result;
            }

            if (stepData?.Steps != null)
            {
                workflowState.Steps = stepData.Steps;
                _logger.LogInformation("Steps extracted: {Count}", workflowState.Steps.Count);
            }

            #endregion

            #region Connection Analysis

            // Step 3: Connection Analysis
            var connectionPrompt = $"""
                {languageInstruction}
                Определи связи между шагами на основе исходного описания процесса. Условия (condition) для decision-узлов должны быть КРАТКИМИ (2-5 слов) и взяты из текста.

                Исходный текст процесса:
                {processDescription}

                Шаги:
                {System.Text.Json.JsonSerializer.Serialize(workflowState.Steps)}
                """;
            // The prompt includes the extracted steps as JSON, giving the connection agent the
            // step ids it must link.
            var connectionResponse = await connectionAgent.RunAsync(connectionPrompt, cancellationToken: ct);
            _logger.LogInformation("ConnectionAnalysisAgent response received");

            var connectionData = ParseAgentResponse<ConnectionAnalysisResponse>(connectionResponse.ToString());
            // A reply without a Connections list stops the run; an empty list is accepted and
            // produces a graph without connections.
            if (connectionData?.Connections == null)
            {
                result.Errors.Add("Connection analysis did not return a structured result.");
                return result;
            }

            if (connectionData?.Connections != null)
            {
                workflowState.Connections = connectionData.Connections;
                _logger.LogInformation("Connections identified: {Count}", workflowState.Connections.Count);
            }

            #endregion

            #region Role Assignment

            // Step 4: Role Assignment
            var rolePrompt = $"""
                {languageInstruction}
                Назначь шаги на пулы:

                Исходный текст:
                {processDescription}

                Участники:
                {System.Text.Json.JsonSerializer.Serialize(workflowState.Participants)}

                Шаги:
                {System.Text.Json.JsonSerializer.Serialize(workflowState.Steps)}
                """;
            // Role assignment sees both participants and steps, so pools can name participants and
            // reference step ids.
            var roleResponse = await roleAssignmentAgent.RunAsync(rolePrompt, cancellationToken: ct);
            _logger.LogInformation("RoleAssignmentAgent response received");

            var roleData = ParseAgentResponse<RoleAssignmentResponse>(roleResponse.ToString());
            // Without a Pools list the run stops; an empty list simply adds no pool containers
            // later.
            if (roleData?.Pools == null)
            {
                result.Errors.Add("Role assignment did not return a structured result.");
                return result;
            }

            if (roleData?.Pools != null)
            {
                workflowState.PoolAssignments = roleData.Pools;
                _logger.LogInformation("Pools assigned: {Count}", workflowState.PoolAssignments.Count);
            }

            #endregion

            #region Validation

            // Step 5: Validation
            var validationPrompt = $"""
                Проверь корректность графа процесса:

                Шаги: {workflowState.Steps.Count}
                Связи: {workflowState.Connections.Count}
                Пулы: {workflowState.PoolAssignments.Count}

                {System.Text.Json.JsonSerializer.Serialize(new { steps = workflowState.Steps, connections = workflowState.Connections, pools = workflowState.PoolAssignments })}
                """;
            // Unlike the earlier prompts, the validation prompt has no language instruction; it
            // carries element counts plus one JSON object holding steps, connections and pools.
            var validationResponse = await validatorAgent.RunAsync(validationPrompt, cancellationToken: ct);
            _logger.LogInformation("GraphValidatorAgent response received");

            var validationResult = ParseAgentResponse<GraphValidationResult>(validationResponse.ToString());
            // An unparsable validation reply is fatal, but a parsed reply with IsValid false is
            // not.
            if (validationResult != null)
            {
                workflowState.ValidationResult = validationResult;
                result.ValidationResult = validationResult;

                // An invalid graph still goes on to Phase 2; the validator's errors are only
                // reported as warnings, so IsSuccess can end up true for a graph the validator
                // rejected.
                if (!validationResult.IsValid)
                {
                    _logger.LogWarning(
                        "Validation found {ErrorCount} errors: {Errors}",
                        validationResult.Errors?.Count ?? 0,
                        string.Join("; ", validationResult.Errors ?? new List<string>()));

                    // Builds a new list in the order: existing warnings (such as the example
                    // notice), then validator errors, then validator warnings; for example
                    // ["Illustrative example…"] plus Errors ["orphan step"] plus Warnings ["long
                    // name"] gives three entries in that order.
                    result.Warnings = [.. result.Warnings, .. validationResult.Errors ?? new List<string>(), .. validationResult.Warnings ?? new List<string>()];
                }
                else
                {
                    _logger.LogInformation("Graph validation passed");
                    result.Warnings.AddRange(validationResult.Warnings ?? new List<string>());
                }
            }
            else
            {
                result.Errors.Add("Graph validation did not return a structured result.");
                return result;
            }

            #endregion

            #endregion

            #region Phase 2: Build Abstract Graph

            _logger.LogInformation("Phase 2: Building abstract graph");

            // The name comes from the analysed goal, or from the user's own text when there is no
            // goal, never from the generated example description.
            var processName = ExtractProcessName(userRequest, workflowState.ProcessGoal);
            if (isExample)
            {
                processName = language == "ru" ? $"Учебный пример: {processName}" : $"Illustrative example: {processName}";
            }

            // Each run gets a new Guid as the map id, and the confidence is the fixed value 0.9,
            // not computed from the agents' replies.
            var abstractGraph = new ProcessMapDto
            {
                Id = Guid.NewGuid().ToString(),
                Name = processName,
                Description = workflowState.ProcessGoal ?? "Process created via AI",
                Notation = notation,
                Steps = workflowState.Steps,
                Connections = workflowState.Connections,
                Language = language,
                Confidence = 0.9f,
                CreatedAt = DateTime.UtcNow
            };

            // This appends pool container steps to abstractGraph.Steps, so the step count logged
            // next includes the pools.
            ApplyPoolAssignments(abstractGraph, workflowState.PoolAssignments);

            _logger.LogInformation(
                "Abstract graph built. Steps: {Steps}, Connections: {Connections}",
                abstractGraph.Steps.Count,
                abstractGraph.Connections.Count);

            result.AbstractGraph = abstractGraph;
            result.PoolAssignments = workflowState.PoolAssignments;
            // Each earlier Errors.Add is followed by a return, so reaching this line means no
            // errors were recorded and IsSuccess becomes true.
            result.IsSuccess = result.Errors.Count == 0;

            _logger.LogInformation(
                "Process map creation workflow completed successfully. Abstract graph ready for layout application.");

            #endregion

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation, not as a recorded error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, for example from an agent call, is logged with details, while
            // the returned result gets only a generic message plus whatever fields were already
            // filled.
            _logger.LogError(ex, "Process map creation workflow failed");
            result.Errors.Add("Process map creation failed.");
        }

        return result;
    }

    #region Parsing Methods

    /// <summary>Parse agent response into typed result</summary>
    private T? ParseAgentResponse<T>(string agentResponse) where T : class
    {
        try
        {
            // Prefers a fenced block: jsonStart points at "```json", and the 7 skipped characters
            // are exactly that marker.
            var jsonStart = agentResponse.IndexOf("```json");
            var jsonEnd = agentResponse.LastIndexOf("```");
            // With no closing fence, LastIndexOf finds the opening fence itself, so jsonEnd equals
            // jsonStart, this branch is skipped and the brace search below runs instead.
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var json = agentResponse.Substring(jsonStart + 7, jsonEnd - jsonStart - 7).Trim();
                // Matching ignores only case, so a key such as "requestKind" binds to RequestKind,
                // but "request_kind" does not bind because the response classes declare no JSON
                // names.
                return System.Text.Json.JsonSerializer.Deserialize<T>(json, 
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }

            // Try parsing directly
            var start = agentResponse.IndexOf("{");
            // Fallback takes everything from the first '{' to the last '}' inclusive; for "Result:
            // {\"steps\":[]} done" it extracts {"steps":[]}, so a reply whose top level is an
            // array is not found.
            var end = agentResponse.LastIndexOf("}");
            if (start >= 0 && end > start)
            {
                var json = agentResponse.Substring(start, end - start + 1);
                return System.Text.Json.JsonSerializer.Deserialize<T>(json,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }

            _logger.LogWarning("No JSON found in agent response");
            return null;
        }
        catch (Exception ex)
        {
            // Invalid JSON or a type mismatch becomes null, so callers see the same outcome as a
            // reply with no JSON at all.
            _logger.LogError(ex, "Failed to parse agent response as {Type}", typeof(T).Name);
            return null;
        }
    }

    /// <summary>Apply pool assignments to the abstract graph</summary>
    private void ApplyPoolAssignments(
        ProcessMapDto abstractGraph,
        List<PoolAssignment> poolAssignments)
    {
        // Maps each step id to its pool; if two pools list the same step id, the pool that comes
        // later in the list wins.
        var stepToPoolMap = new Dictionary<string, Guid>();

        foreach (var pool in poolAssignments)
        {
            foreach (var stepId in pool.StepIds)
            {
                stepToPoolMap[stepId] = pool.PoolId;
            }

            // Add pool container step
            var poolStep = new ProcessStepDto
            {
                Id = pool.PoolId.ToString(),
                Name = pool.PoolName,
                Type = "pool",
                Description = $"Pool for {pool.PoolName}"
            };
            abstractGraph.Steps.Add(poolStep);
        }

        // Assign steps to pools based on assignments
        foreach (var step in abstractGraph.Steps)
        {
            // Ids match only by exact, case-sensitive string equality; steps listed in no pool,
            // including the new pool steps, keep their existing GroupId.
            if (stepToPoolMap.TryGetValue(step.Id, out var poolId))
            {
                step.GroupId = poolId;
            }
        }

        _logger.LogInformation("Pool assignments applied. Pools: {Count}", poolAssignments.Count);
    }

    /// <summary>Extract process name from request or goal</summary>
    private string ExtractProcessName(string userRequest, string? goal)
    {
        // Use goal if available
        if (!string.IsNullOrWhiteSpace(goal))
        {
            // A goal longer than 100 characters is cut to its first 100 plus "...", so a
            // 120-character goal becomes 103 characters; requests are cut the same way at 50.
            return goal.Length <= 100 ? goal : goal[..100] + "...";
        }

        // Extract from user request
        return userRequest.Length <= 50 ? userRequest : userRequest[..50] + "...";
    }

    #endregion
}

#region Phase Response Classes

/// <summary>Response from ProcessAnalysisAgent</summary>
internal class ProcessAnalysisResponse
{
    public List<ProcessParticipant>? Participants { get; set; }
    public string? Goal { get; set; }
    public List<string>? Inputs { get; set; }
    public List<string>? Outputs { get; set; }
    public string RequestKind { get; set; } = "source";
    public string? ExampleDescription { get; set; }
    public string? ClarificationQuestion { get; set; }
}

/// <summary>Response from StepExtractionAgent</summary>
internal class StepExtractionResponse
{
    public List<ProcessStepDto>? Steps { get; set; }
}

/// <summary>Response from ConnectionAnalysisAgent</summary>
internal class ConnectionAnalysisResponse
{
    public List<ProcessConnectionDto>? Connections { get; set; }
}

/// <summary>Response from RoleAssignmentAgent</summary>
internal class RoleAssignmentResponse
{
    public List<PoolAssignment>? Pools { get; set; }
}

#endregion
