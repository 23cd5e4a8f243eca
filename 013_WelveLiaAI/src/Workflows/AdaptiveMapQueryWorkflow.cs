/*
 * Answers a question about a process map with a looping multi-agent workflow. A planner agent
 * decides what data to fetch, a collector runs the analysis tool, a validator agent judges whether
 * the data is enough, and a response agent writes the answer. All three agents share one chat
 * client, and each executor gets its own logger from the shared factory. Each execute call builds
 * a fresh workflow and run, then either keeps the final answer or passes on every event.
 */
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Tools;
using WelveLia.AI.Workflows.Executors;
using WelveLia.AI.Workflows.Models;
using System.Text.Json;

namespace WelveLia.AI.Workflows;

public class AdaptiveMapQueryWorkflow
{
    private readonly IChatClient _chatClient;
    private readonly ProcessMapAnalysisTool _analysisTool;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Stores the dependencies as given, without null checks, so a null argument only fails later
    /// when the workflow is built or run.
    /// </summary>
    public AdaptiveMapQueryWorkflow(
        IChatClient chatClient,
        ProcessMapAnalysisTool analysisTool,
        ILoggerFactory loggerFactory)
    {
        _chatClient = chatClient;
        _analysisTool = analysisTool;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Creates new agents and executors on every call, so no executor state carries over between
    /// runs.
    /// </summary>
    public Workflow BuildWorkflow()
    {
        var plannerAgent = CreatePlannerAgent();
        var validatorAgent = CreateValidatorAgent();
        var responseAgent = CreateResponseAgent();

        var plannerExecutor = new MapQueryPlannerExecutor(plannerAgent, _loggerFactory.CreateLogger<MapQueryPlannerExecutor>());
        var collectorExecutor = new DataCollectorExecutor(_analysisTool, _loggerFactory.CreateLogger<DataCollectorExecutor>());
        var validatorExecutor = new DataValidatorExecutor(validatorAgent, _loggerFactory.CreateLogger<DataValidatorExecutor>());
        var responseExecutor = new ResponseGeneratorExecutor(responseAgent, _loggerFactory.CreateLogger<ResponseGeneratorExecutor>());

        // The planner is the entry point. A validator result goes to the response executor only
        // when IsSufficient is true, and back to the planner only when it is false and
        // MaxRetriesReached is false. A null result, or an insufficient one with retries
        // exhausted, matches neither edge, so the run ends with no output.
        return new WorkflowBuilder(plannerExecutor)
            // Planner → Collector
            .AddEdge(plannerExecutor, collectorExecutor)
            // Collector → Validator
            .AddEdge(collectorExecutor, validatorExecutor)
            // Validator → Response (if sufficient)
            .AddEdge<ValidationResult>(validatorExecutor, responseExecutor, validation =>
                validation?.IsSufficient == true)
            // Validator → Planner (if insufficient AND NOT max retries)
            .AddEdge<ValidationResult>(validatorExecutor, plannerExecutor, validation =>
                validation?.IsSufficient == false && !validation.MaxRetriesReached)
            // Set output
            .WithOutputFrom(responseExecutor)
            .Build();
    }

    /// <summary>
    /// Waits for the whole run and returns the last FinalResponse emitted. It returns null when the
    /// run ends without reaching the response executor.
    /// </summary>
    public async Task<FinalResponse?> ExecuteAsync(
        string question,
        string mapId,
        Guid sessionId,
        Guid messageId,
        CancellationToken cancellationToken = default)
    {
        var workflow = BuildWorkflow();

        var input = new UserQuery
        {
            Question = question,
            MapId = mapId,
            SessionId = sessionId,
            MessageId = messageId
        };

        // Disposing the run at the end of the method releases the in-process execution, even if
        // enumeration throws or is cancelled.
        await using var run = await InProcessExecution.RunStreamingAsync(
            workflow,
            input,
            cancellationToken: cancellationToken);

        FinalResponse? finalResponse = null;

        await foreach (var evt in run.WatchStreamAsync(cancellationToken))
        {
            // Only output events carrying a FinalResponse are kept; progress events and other
            // payloads are ignored.
            if (evt is WorkflowOutputEvent outputEvent)
            {
                if (outputEvent.Data is FinalResponse response)
                {
                    // Later outputs overwrite earlier ones, so if several FinalResponse outputs
                    // arrive, the caller gets the last one.
                    finalResponse = response;
                }
            }
        }

        return finalResponse;
    }

    /// <summary>
    /// Streaming counterpart of ExecuteAsync that passes on every event unfiltered.
    /// EnumeratorCancellation lets a token supplied through WithCancellation reach the run.
    /// </summary>
    public async IAsyncEnumerable<WorkflowEvent> ExecuteStreamingAsync(
        string question,
        string mapId,
        Guid sessionId,
        Guid messageId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var workflow = BuildWorkflow();

        var input = new UserQuery
        {
            Question = question,
            MapId = mapId,
            SessionId = sessionId,
            MessageId = messageId
        };

        // The run stays alive while the caller enumerates and is disposed once enumeration
        // finishes or stops early.
        await using var run = await InProcessExecution.RunStreamingAsync(
            workflow,
            input,
            cancellationToken: cancellationToken);

        await foreach (var evt in run.WatchStreamAsync(cancellationToken))
        {
            yield return evt;
        }
    }

    /// <summary>
    /// The JSON schema response format constrains the planner's replies to the DataCollectionPlan
    /// shape that the downstream executors consume.
    /// </summary>
    private ChatClientAgent CreatePlannerAgent()
    {
        return new ChatClientAgent(
            _chatClient,
            new ChatClientAgentOptions
            {
                Name = "MapQueryPlanner",
                ChatOptions = new ChatOptions
                {
                    Instructions = @"You are a data collection planner for process map analysis.
Your role: analyze user questions and create optimal data collection plans.

Available tools:
- GetMapSummary: lightweight overview
- GetElementsByType: filtered elements
- GetElementDetails: detailed info
- GetConnectorsByElement: element connections

Strategy:
- Start with summary for large maps
- Use filtering for specific queries
- Request details only for relevant elements
- Adapt plan based on previous attempts

Always return valid JSON according to schema.",
                    ResponseFormat = ChatResponseFormat.ForJsonSchema<DataCollectionPlan>()
                }
            });
    }

    /// <summary>
    /// The validator's replies are constrained to ValidationResult, the type whose IsSufficient and
    /// MaxRetriesReached flags drive the conditional edges in BuildWorkflow.
    /// </summary>
    private ChatClientAgent CreateValidatorAgent()
    {
        return new ChatClientAgent(
            _chatClient,
            new ChatClientAgentOptions
            {
                Name = "DataValidator",
                ChatOptions = new ChatOptions
                {
                    Instructions = @"You are a data sufficiency validator for process map Q&A.
Your role: determine if collected data is sufficient to answer user's question.

Evaluation criteria:
- Does data contain information to answer question?
- Is information complete enough?
- What specific details are missing?

Be strict but pragmatic:
- If critical info missing → suggest specific next steps
- If info sufficient → approve for response
- If max retries reached → approve with what we have

Always return valid JSON according to schema.",
                    ResponseFormat = ChatResponseFormat.ForJsonSchema<ValidationResult>()
                }
            });
    }

    /// <summary>
    /// Unlike the other two agents, this one has no response format, so it produces free text. Its
    /// instructions ask for answers in Russian.
    /// </summary>
    private ChatClientAgent CreateResponseAgent()
    {
        return new ChatClientAgent(
            _chatClient,
            instructions: @"You are a helpful AI assistant for WelveLia process maps.
Your role: generate comprehensive answers in Russian based on collected data.

Guidelines:
- Answer clearly and directly
- Use bullet points for structure
- Reference specific elements from data
- If data incomplete: acknowledge but answer with what you have
- Always in Russian
- Professional and friendly tone

Generate helpful, accurate responses.",
            name: "ResponseGenerator");
    }
}
