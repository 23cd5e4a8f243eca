/*
 * Pushes typed payloads to listeners under a key. Replay, narration and context events use a
 * context id. Run, ingestion, comparison-alert and observability events use a business process id.
 * Agent events use a run id, and sub-agent events use the parent run id.
 */
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.AI.Services.Intelligence;

public interface IIntelligenceHubBroadcaster
{
    /// <summary>
    /// Replay and narration each have a sender for ticks or segments and an end sender that takes
    /// no payload.
    /// </summary>
    Task SendReplayTickAsync(Guid contextId, ReplayTickPayload payload, CancellationToken ct);
    Task SendNarrationSegmentAsync(Guid contextId, NarrationSegmentPayload payload, CancellationToken ct);
    Task SendContextEventAsync(Guid contextId, ContextEventPayload payload, CancellationToken ct);
    Task SendReplayEndAsync(Guid contextId, CancellationToken ct);
    Task SendNarrationEndAsync(Guid contextId, CancellationToken ct);

    /// <summary>
    /// Run events for a business process: started, milestone and completed. This group has no
    /// failure send.
    /// </summary>
    Task SendBusinessProcessRunStartedAsync(Guid businessProcessId, BusinessProcessRunStartedPayload payload, CancellationToken ct);
    Task SendBusinessProcessRunCompletedAsync(Guid businessProcessId, BusinessProcessRunCompletedPayload payload, CancellationToken ct);
    Task SendBusinessProcessRunMilestoneAsync(Guid businessProcessId, BusinessProcessRunMilestonePayload payload, CancellationToken ct);

    /// <summary>
    /// All three ingestion sends take the same IngestionJobSnapshot type, so progress, completion
    /// and failure carry the same shape.
    /// </summary>
    Task SendIngestionProgressAsync(Guid businessProcessId, IngestionJobSnapshot snapshot, CancellationToken ct);
    Task SendIngestionCompletedAsync(Guid businessProcessId, IngestionJobSnapshot snapshot, CancellationToken ct);
    Task SendIngestionFailedAsync(Guid businessProcessId, IngestionJobSnapshot snapshot, CancellationToken ct);

    Task SendComparisonAlertRaisedAsync(Guid businessProcessId, ComparisonAlertRaisedPayload payload, CancellationToken ct);
    Task SendObservabilityChangedAsync(Guid businessProcessId, ObservabilityChangedPayload payload, CancellationToken ct);

    /// <summary>
    /// Agent run events by run id: started, iteration, tool call and thinking, with separate sends
    /// for completed, failed and cancelled.
    /// </summary>
    Task SendAgentRunStartedAsync(Guid runId, AgentRunStartedPayload payload, CancellationToken ct);
    Task SendAgentIterationAsync(Guid runId, AgentIterationPayload payload, CancellationToken ct);
    Task SendAgentToolCalledAsync(Guid runId, AgentToolCalledPayload payload, CancellationToken ct);
    Task SendAgentThinkingAsync(Guid runId, AgentThinkingPayload payload, CancellationToken ct);
    Task SendAgentRunCompletedAsync(Guid runId, AgentRunCompletedPayload payload, CancellationToken ct);
    Task SendAgentRunFailedAsync(Guid runId, AgentRunFailedPayload payload, CancellationToken ct);
    Task SendAgentRunCancelledAsync(Guid runId, AgentRunCancelledPayload payload, CancellationToken ct);

    /// <summary>
    /// Keyed by the parent run id, with the same requested, started, completed, failed and
    /// cancelled set as top-level agent runs.
    /// </summary>
    Task SendAgentSubAgentRequestedAsync(Guid parentRunId, AgentSubAgentRequestedPayload payload, CancellationToken ct);
    Task SendAgentSubAgentStartedAsync(Guid parentRunId, AgentSubAgentStartedPayload payload, CancellationToken ct);
    Task SendAgentSubAgentCompletedAsync(Guid parentRunId, AgentSubAgentCompletedPayload payload, CancellationToken ct);
    Task SendAgentSubAgentFailedAsync(Guid parentRunId, AgentSubAgentFailedPayload payload, CancellationToken ct);
    Task SendAgentSubAgentCancelledAsync(Guid parentRunId, AgentSubAgentCancelledPayload payload, CancellationToken ct);
}
