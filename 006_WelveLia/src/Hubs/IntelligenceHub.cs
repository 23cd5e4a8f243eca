/*
 * Provides a SignalR hub through which authenticated clients join groups for a discovery context
 * (its context, replay and narration streams), a business process or an agent run, and a
 * broadcaster that pushes named events to those groups. Each Subscribe method first finds the
 * business process that owns its target and asks the access guard for Reader access, throwing
 * HubException when that fails, then adds the connection to a group named from a prefix and the
 * id. The Unsubscribe methods make no check. The broadcaster builds the same group strings on its
 * own side, so the prefixes in both classes must stay identical.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;

namespace WelveLia.Hubs;

/// <summary>
/// Unauthenticated connections are refused by the attribute; each Ensure method also throws
/// "Unauthorized" when Context.User is null.
/// </summary>
[Authorize]
public sealed class IntelligenceHub : Hub
{
    /// <summary>
    /// Chooses one of the three group-name prefixes that BuildGroup uses for per-context streams.
    /// </summary>
    private enum GroupName
    {
        Context,
        Replay,
        Narration
    }

    /// <summary>
    /// Answers whether a user holds a given role on a business process; only the Reader role is
    /// asked for here.
    /// </summary>
    private readonly IBusinessProcessAccessGuard accessGuard;
    /// <summary>
    /// Cache of discovery contexts, checked before the database to find the business process a
    /// context belongs to.
    /// </summary>
    private readonly IDiscoveryContextStore discoveryContextStore;
    /// <summary>
    /// Read-only lookups of pipeline runs and agent sessions, all done with AsNoTracking.
    /// </summary>
    private readonly AiDbContext aiDbContext;

    public IntelligenceHub(IBusinessProcessAccessGuard accessGuard,
                           IDiscoveryContextStore discoveryContextStore,
                           AiDbContext aiDbContext)
    {

        this.accessGuard = accessGuard;
        this.discoveryContextStore = discoveryContextStore;
        this.aiDbContext = aiDbContext;
    }

    /// <summary>
    /// Context, replay and narration subscriptions all go through SubscribeAsync and share one
    /// access check on the context's business process.
    /// </summary>
    public Task SubscribeContext(Guid contextId)
    {
        return SubscribeAsync(contextId, GroupName.Context);
    }

    public Task SubscribeReplay(Guid contextId)
    {
        return SubscribeAsync(contextId, GroupName.Replay);
    }

    public Task SubscribeNarration(Guid contextId)
    {
        return SubscribeAsync(contextId, GroupName.Narration);
    }

    /// <summary>
    /// Leaving a group makes no access check and no lookup.
    /// </summary>
    public Task UnsubscribeContext(Guid contextId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, BuildGroup(GroupName.Context, contextId));
    }

    public Task UnsubscribeReplay(Guid contextId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, BuildGroup(GroupName.Replay, contextId));
    }

    public Task UnsubscribeNarration(Guid contextId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, BuildGroup(GroupName.Narration, contextId));
    }

    /// <summary>
    /// The id is already a business process id, so access is checked on it directly and the
    /// connection joins "bp:{id}", the group SendBpAsync targets on this hub.
    /// </summary>
    public async Task SubscribeBusinessProcess(Guid businessProcessId)
    {
        await EnsureBusinessProcessAccessAsync(businessProcessId);
        await Groups.AddToGroupAsync(Context.ConnectionId, BuildBusinessProcessGroup(businessProcessId));
    }

    public Task UnsubscribeBusinessProcess(Guid businessProcessId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, BuildBusinessProcessGroup(businessProcessId));
    }

    /// <summary>
    /// The run is first mapped to its business process, and Reader access on that process is
    /// required to join "agent-run:{id}".
    /// </summary>
    public async Task SubscribeAgentRun(Guid runId)
    {
        await EnsureAgentRunAccessAsync(runId);
        await Groups.AddToGroupAsync(Context.ConnectionId, BuildAgentRunGroup(runId));
    }

    public Task UnsubscribeAgentRun(Guid runId)
    {
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, BuildAgentRunGroup(runId));
    }

    /// <summary>
    /// Only the agent session's BusinessProcessId is selected; the Guid? projection makes a missing
    /// row come back as null instead of Guid.Empty, and that null becomes a not-found HubException.
    /// The query is cancelled if the connection aborts.
    /// </summary>
    private async Task EnsureAgentRunAccessAsync(Guid runId)
    {
        if (Context.User == null)
            throw new HubException("Unauthorized");

        var entity = await aiDbContext.AgentSessions
                                      .AsNoTracking()
                                      .Where(record => record.Id == runId)
                                      .Select(record => (Guid?)record.BusinessProcessId)
                                      .FirstOrDefaultAsync(Context.ConnectionAborted);
        if (entity == null)
            throw new HubException($"AgentSession {runId} not found");

        await EnsureReaderAccessAsync(Context.User, entity.Value);
    }

    /// <summary>
    /// Must produce the same string as AgentRunGroup in IntelligenceHubBroadcaster, or subscribers
    /// receive no agent events.
    /// </summary>
    private static string BuildAgentRunGroup(Guid runId) => $"agent-run:{runId}";

    private async Task EnsureBusinessProcessAccessAsync(Guid businessProcessId)
    {
        if (Context.User == null)
            throw new HubException("Unauthorized");

        await EnsureReaderAccessAsync(Context.User, businessProcessId);
    }

    /// <summary>
    /// Must produce the same string as BpGroup in IntelligenceHubBroadcaster.
    /// </summary>
    private static string BuildBusinessProcessGroup(Guid businessProcessId) => $"bp:{businessProcessId}";

    /// <summary>
    /// The access check runs first and throws on failure, so a denied caller is never added to the
    /// group.
    /// </summary>
    private async Task SubscribeAsync(Guid contextId, GroupName groupName)
    {
        await EnsureAccessAsync(contextId);
        await Groups.AddToGroupAsync(Context.ConnectionId, BuildGroup(groupName, contextId));
    }

    private async Task EnsureAccessAsync(Guid contextId)
    {
        if (Context.User == null)
            throw new HubException("Unauthorized");

        // Резолвим businessProcessId: сначала из кэша контекста, иначе — из БД
        Guid businessProcessId;
        var cached = discoveryContextStore.Get(contextId);
        if (cached != null)
        {
            businessProcessId = cached.BusinessProcessId;
        }
        else
        {
            // The nullable projection tells a missing pipeline run (null) apart from a found one;
            // a context that is neither cached nor stored is reported as not found or expired.
            var fromDb = await aiDbContext.DiscoveryPipelineRuns
                                          .AsNoTracking()
                                          .Where(run => run.Id == contextId)
                                          .Select(run => (Guid?)run.BusinessProcessId)
                                          .FirstOrDefaultAsync(Context.ConnectionAborted);
            if (fromDb == null)
                throw new HubException($"Context {contextId} not found or expired");

            businessProcessId = fromDb.Value;
        }

        await EnsureReaderAccessAsync(Context.User, businessProcessId);
    }

    /// <summary>
    /// Turns the guard's outcome into HubException messages that reach the calling client: a
    /// license-not-assigned exception becomes "BusinessProcessLicenseNotAssigned" and a false
    /// result becomes "Access denied". The guard call is cancelled with the connection.
    /// </summary>
    private async Task EnsureReaderAccessAsync(System.Security.Claims.ClaimsPrincipal user, Guid businessProcessId)
    {
        bool allowed;
        try
        {
            allowed = await accessGuard.HasAccessAsync(user, businessProcessId, AccessRole.Reader, Context.ConnectionAborted);
        }
        catch (BusinessProcessLicenseNotAssignedException)
        {
            // Only this exception type is translated; any other exception from the guard
            // propagates unchanged.
            throw new HubException("BusinessProcessLicenseNotAssigned");
        }

        if (!allowed)
            throw new HubException("Access denied");
    }

    /// <summary>
    /// Example: Replay with context id X gives "replay:X". The default arm is reached only by a
    /// value cast from outside the three enum members.
    /// </summary>
    private static string BuildGroup(GroupName groupName, Guid contextId)
    {
        return groupName switch
        {
            GroupName.Context => $"context:{contextId}",
            GroupName.Replay => $"replay:{contextId}",
            GroupName.Narration => $"narration:{contextId}",
            _ => throw new ArgumentOutOfRangeException(nameof(groupName))
        };
    }
}

/// <summary>
/// Implements IIntelligenceHubBroadcaster by sending named client events to the groups that
/// IntelligenceHub subscriptions create; payloads go straight to SendAsync, and each method returns
/// the send task to its caller.
/// </summary>
public sealed class IntelligenceHubBroadcaster : IIntelligenceHubBroadcaster
{
    /// <summary>
    /// These strings are the method names client handlers register; renaming one leaves listeners
    /// under the old name without events.
    /// </summary>
    private const string ReplayTickEvent = "replay-tick";
    private const string ReplayEndEvent = "replay-end";
    private const string NarrationSegmentEvent = "narration-segment";
    private const string NarrationEndEvent = "narration-end";
    private const string ContextEventName = "context-event";

    /// <summary>
    /// Business-process events, all sent through SendBpAsync.
    /// </summary>
    private const string BpRunStartedEvent = "bp-run-started";
    private const string BpRunCompletedEvent = "bp-run-completed";
    private const string BpRunMilestoneEvent = "bp-run-milestone";
    private const string BpIngestionProgressEvent = "bp-ingestion-progress";
    private const string BpIngestionCompletedEvent = "bp-ingestion-completed";
    private const string BpIngestionFailedEvent = "bp-ingestion-failed";
    private const string BpAlertRaisedEvent = "bp-alert-raised";
    private const string BpObservabilityChangedEvent = "bp-observability-changed";

    /// <summary>
    /// Agent-run events, sent only to the agent-run group on IntelligenceHub.
    /// </summary>
    private const string AgentRunStartedEvent = "agent-run-started";
    private const string AgentIterationEvent = "agent-iteration";
    private const string AgentToolCalledEvent = "agent-tool-called";
    private const string AgentThinkingEvent = "agent-thinking";
    private const string AgentRunCompletedEvent = "agent-run-completed";
    private const string AgentRunFailedEvent = "agent-run-failed";
    private const string AgentRunCancelledEvent = "agent-run-cancelled";

    /// <summary>
    /// Sub-agent events, sent to the parent run's group.
    /// </summary>
    private const string AgentSubAgentRequestedEvent = "agent-subagent-requested";
    private const string AgentSubAgentStartedEvent = "agent-subagent-started";
    private const string AgentSubAgentCompletedEvent = "agent-subagent-completed";
    private const string AgentSubAgentFailedEvent = "agent-subagent-failed";
    private const string AgentSubAgentCancelledEvent = "agent-subagent-cancelled";

    private readonly IHubContext<IntelligenceHub> _hubContext;
    /// <summary>
    /// Hub context used here only to copy business-process events to ActionHub.
    /// </summary>
    private readonly IHubContext<ActionHub> _actionHubContext;

    public IntelligenceHubBroadcaster(IHubContext<IntelligenceHub> hubContext, IHubContext<ActionHub> actionHubContext)
    {
        _hubContext = hubContext;
        _actionHubContext = actionHubContext;
    }

    /// <summary>
    /// Same format as IntelligenceHub.BuildBusinessProcessGroup; the two must stay in step.
    /// </summary>
    private static string BpGroup(Guid businessProcessId) => $"bp:{businessProcessId}";

    private static string AgentRunGroup(Guid runId) => $"agent-run:{runId}";

    public Task SendReplayTickAsync(Guid contextId, ReplayTickPayload payload, CancellationToken ct)
    {
        // The group string is built inline and must equal what BuildGroup gives for Replay.
        return _hubContext.Clients.Group($"replay:{contextId}")
                          .SendAsync(ReplayTickEvent, payload, ct);
    }

    public Task SendNarrationSegmentAsync(Guid contextId, NarrationSegmentPayload payload, CancellationToken ct)
    {
        return _hubContext.Clients.Group($"narration:{contextId}")
                          .SendAsync(NarrationSegmentEvent, payload, ct);
    }

    public Task SendContextEventAsync(Guid contextId, ContextEventPayload payload, CancellationToken ct)
    {
        return _hubContext.Clients.Group($"context:{contextId}")
                          .SendAsync(ContextEventName, payload, ct);
    }

    /// <summary>
    /// End events carry no payload; this SendAsync overload takes only the event name and the
    /// token, so client handlers get no arguments.
    /// </summary>
    public Task SendReplayEndAsync(Guid contextId, CancellationToken ct)
    {
        return _hubContext.Clients.Group($"replay:{contextId}")
                          .SendAsync(ReplayEndEvent, ct);
    }

    public Task SendNarrationEndAsync(Guid contextId, CancellationToken ct)
    {
        return _hubContext.Clients.Group($"narration:{contextId}")
                          .SendAsync(NarrationEndEvent, ct);
    }

    /// <summary>
    /// Business-process events go to the "bp:{id}" group on both hubs, since both offer
    /// SubscribeBusinessProcess. Replay, narration, context and agent events are sent through the
    /// IntelligenceHub context.
    /// </summary>
    private Task SendBpAsync(Guid businessProcessId, string eventName, object payload, CancellationToken ct)
        => Task.WhenAll(
            _hubContext.Clients.Group(BpGroup(businessProcessId)).SendAsync(eventName, payload, ct),
            _actionHubContext.Clients.Group(BpGroup(businessProcessId)).SendAsync(eventName, payload, ct));

    /// <summary>
    /// Completes only when the sends on both hubs finish; a failure on either one faults the
    /// returned task.
    /// </summary>
    public Task SendBusinessProcessRunStartedAsync(Guid businessProcessId, BusinessProcessRunStartedPayload payload, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpRunStartedEvent, payload, ct);

    public Task SendBusinessProcessRunCompletedAsync(Guid businessProcessId, BusinessProcessRunCompletedPayload payload, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpRunCompletedEvent, payload, ct);

    public Task SendBusinessProcessRunMilestoneAsync(Guid businessProcessId, BusinessProcessRunMilestonePayload payload, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpRunMilestoneEvent, payload, ct);

    /// <summary>
    /// Ingestion events send the job snapshot itself as the payload, under three different event
    /// names.
    /// </summary>
    public Task SendIngestionProgressAsync(Guid businessProcessId, WelveLia.AI.Services.Ingestion.IngestionJobSnapshot snapshot, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpIngestionProgressEvent, snapshot, ct);

    public Task SendIngestionCompletedAsync(Guid businessProcessId, WelveLia.AI.Services.Ingestion.IngestionJobSnapshot snapshot, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpIngestionCompletedEvent, snapshot, ct);

    public Task SendIngestionFailedAsync(Guid businessProcessId, WelveLia.AI.Services.Ingestion.IngestionJobSnapshot snapshot, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpIngestionFailedEvent, snapshot, ct);

    public Task SendComparisonAlertRaisedAsync(Guid businessProcessId, ComparisonAlertRaisedPayload payload, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpAlertRaisedEvent, payload, ct);

    public Task SendObservabilityChangedAsync(Guid businessProcessId, ObservabilityChangedPayload payload, CancellationToken ct)
        => SendBpAsync(businessProcessId, BpObservabilityChangedEvent, payload, ct);

    /// <summary>
    /// Agent events go only through IntelligenceHub, to the group named from the run id.
    /// </summary>
    public Task SendAgentRunStartedAsync(Guid runId, AgentRunStartedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentRunStartedEvent, payload, ct);

    public Task SendAgentIterationAsync(Guid runId, AgentIterationPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentIterationEvent, payload, ct);

    public Task SendAgentToolCalledAsync(Guid runId, AgentToolCalledPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentToolCalledEvent, payload, ct);

    public Task SendAgentThinkingAsync(Guid runId, AgentThinkingPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentThinkingEvent, payload, ct);

    public Task SendAgentRunCompletedAsync(Guid runId, AgentRunCompletedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentRunCompletedEvent, payload, ct);

    public Task SendAgentRunFailedAsync(Guid runId, AgentRunFailedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentRunFailedEvent, payload, ct);

    public Task SendAgentRunCancelledAsync(Guid runId, AgentRunCancelledPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(runId)).SendAsync(AgentRunCancelledEvent, payload, ct);

    /// <summary>
    /// Routed to the parent run's group, so clients subscribed to the parent run receive sub-agent
    /// events without a separate subscription.
    /// </summary>
    public Task SendAgentSubAgentRequestedAsync(Guid parentRunId, AgentSubAgentRequestedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(parentRunId)).SendAsync(AgentSubAgentRequestedEvent, payload, ct);

    public Task SendAgentSubAgentStartedAsync(Guid parentRunId, AgentSubAgentStartedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(parentRunId)).SendAsync(AgentSubAgentStartedEvent, payload, ct);

    public Task SendAgentSubAgentCompletedAsync(Guid parentRunId, AgentSubAgentCompletedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(parentRunId)).SendAsync(AgentSubAgentCompletedEvent, payload, ct);

    public Task SendAgentSubAgentFailedAsync(Guid parentRunId, AgentSubAgentFailedPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(parentRunId)).SendAsync(AgentSubAgentFailedEvent, payload, ct);

    public Task SendAgentSubAgentCancelledAsync(Guid parentRunId, AgentSubAgentCancelledPayload payload, CancellationToken ct)
        => _hubContext.Clients.Group(AgentRunGroup(parentRunId)).SendAsync(AgentSubAgentCancelledEvent, payload, ct);
}
