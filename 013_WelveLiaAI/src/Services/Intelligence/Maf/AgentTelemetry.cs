/*
 * Collects the names that agent tracing shares: the ActivitySource name, activity names for a run
 * and for one LLM call, OpenTelemetry GenAI tag keys, project-specific tag keys and event names,
 * plus one static ActivitySource built from them.
 */
using System.Diagnostics;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// ActivitySource well-known имена и тэги для MAF-агентов.
/// </summary>
public static class AgentTelemetry
{
    /// <summary>
    /// A tracer provider receives these activities only if this exact name is added as a source.
    /// </summary>
    public const string SourceName = "WelveLia.AI.Agents";

    // Имена Activity, эмитимых прогоном и отдельным вызовом LLM.
    public const string RunActivity = "agent.run";
    public const string LlmCallActivity = "agent.llm_call";

    // GenAI Semantic Conventions (OpenTelemetry).
    public const string TagAgentId = "gen_ai.agent.id";
    public const string TagModel = "gen_ai.request.model";
    public const string TagResponseModel = "gen_ai.response.model";
    public const string TagSystem = "gen_ai.system";
    public const string TagInputTokens = "gen_ai.usage.input_tokens";
    public const string TagOutputTokens = "gen_ai.usage.output_tokens";
    public const string TagToolName = "gen_ai.tool.name";

    // Project-specific tags.
    public const string TagRunId = "evvivio.agent.run_id";
    public const string TagBusinessProcessId = "evvivio.business_process.id";
    public const string TagEntryPoint = "evvivio.agent.entry_point";
    public const string TagStatus = "evvivio.agent.status";
    public const string TagIterations = "evvivio.agent.iterations";
    public const string TagToolCalls = "evvivio.agent.tool_calls";
    public const string TagIdempotencyHit = "evvivio.agent.idempotency_hit";

    // OTel event names attached к Activity.
    public const string ToolCallEvent = "gen_ai.tool.call";
    public const string ToolResultEvent = "gen_ai.tool.result";

    /// <summary>
    /// StartActivity on this source returns null when nothing listens, which is why callers use
    /// null-conditional access on the activity.
    /// </summary>
    public static readonly ActivitySource Source = new(SourceName, "1.0.0");
}
