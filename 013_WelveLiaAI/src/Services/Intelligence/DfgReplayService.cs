using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Production implementation of <see cref="IDfgReplayService"/>.
/// Validates the caller's access to the supplied discovery context, then
/// streams replay transitions from the context's in-memory traces or from the event store.
/// </summary>
public sealed class DfgReplayService : IDfgReplayService
{
    // Event cap for materializing filtered replay traces.
    private const int FilteredReplayMaxEvents = 5_000_000;

    // Contexts with fewer in-memory traces than this replay straight from memory.
    private const int InMemoryTraceLimit = 100_000;

    private readonly IDiscoveryContextStore discoveryContextStore;
    private readonly IOcelEventStore ocelEventStore;
    private readonly AiDbContext aiDbContext;
    private readonly IIntelligenceHubBroadcaster hubBroadcaster;
    private readonly DfgReplayRateLimiter rateLimiter;
    private readonly WelveLia.Application.Interfaces.Core.Security.IAccessEvaluationService accessEvaluationService;
    private readonly IProcessScopeResolver scopeResolver;
    private readonly IDfgWindowService dfgWindowService;
    private readonly IHostApplicationLifetime applicationLifetime;
    private readonly ILogger<DfgReplayService> logger;

    /// <summary>Initializes a new instance of the <see cref="DfgReplayService"/> class.</summary>
    public DfgReplayService(
        IDiscoveryContextStore discoveryContextStore,
        IOcelEventStore ocelEventStore,
        AiDbContext aiDbContext,
        IIntelligenceHubBroadcaster hubBroadcaster,
        DfgReplayRateLimiter rateLimiter,
        WelveLia.Application.Interfaces.Core.Security.IAccessEvaluationService accessEvaluationService,
        IProcessScopeResolver scopeResolver,
        IDfgWindowService dfgWindowService,
        IHostApplicationLifetime applicationLifetime,
        ILogger<DfgReplayService> logger)
    {
        this.discoveryContextStore = discoveryContextStore;
        this.ocelEventStore = ocelEventStore;
        this.aiDbContext = aiDbContext;
        this.hubBroadcaster = hubBroadcaster;
        this.rateLimiter = rateLimiter;
        this.accessEvaluationService = accessEvaluationService;
        this.scopeResolver = scopeResolver;
        this.dfgWindowService = dfgWindowService;
        this.applicationLifetime = applicationLifetime;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<ReplayStartResult> StartAsync(
        Guid contextId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var preparation = await PrepareSourceAsync(contextId, fromUtc, toUtc, maxTokens,
            ReplayFilterScope.None, user, ct);
        if (preparation.Source is null || preparation.Lease is null)
            return new ReplayStartResult(false, preparation.Reason);

        var source = preparation.Source;
        var lease = preparation.Lease;

        // The replay outlives the request, so it runs on the host lifetime token rather
        // than the request token.
        // Access is validated up front, before the fire-and-forget task is scheduled.
        var shutdownToken = applicationLifetime.ApplicationStopping;
        // The task is not awaited, so StartAsync returns once the replay is scheduled. Any failure
        // from here on is only logged, and the caller never sees it.
        _ = Task.Run(async () =>
        {
            try
            {
                // The lease is released in the finally block below on every exit path, including
                // cancellation and errors.
                await BroadcastReplayAsync(contextId, source, maxTokens, shutdownToken);
            }
            catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
            {
                // This filter separates host shutdown from other cancellations that surface during
                // the broadcast. Both are logged as information, not as errors.
                logger.LogInformation("Replay cancelled (app shutdown) for context {ContextId}", contextId);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Replay cancelled for context {ContextId}", contextId);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Replay broadcast failed for context {ContextId}", contextId);
            }
            finally
            {
                // Pair with the TryAcquireStream in PrepareSourceAsync.
                lease.Dispose();
            }
        }, shutdownToken);

        // Success means the broadcast was scheduled, not that any tick was delivered.
        return new ReplayStartResult(true, null);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Same setup as <see cref="StartAsync"/> — access resolution, scope resolution, source selection —
    /// but instead of fire-and-forget broadcast, materializes the first <paramref name="maxTokens"/>
    /// ticks and returns them as a list.
    /// </remarks>
    public async Task<ReplayCollectResult> CollectAsync(
        Guid contextId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        ReplayFilterScope filters,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var preparation = await PrepareSourceAsync(contextId, fromUtc, toUtc, maxTokens, filters, user, ct);
        if (preparation.Source is null || preparation.Lease is null)
            return new ReplayCollectResult(false, preparation.Reason, []);

        using (preparation.Lease)
        {
            // The capacity is capped so a large maxTokens does not preallocate a huge list.
            var ticks = new List<ReplayTickPayload>(capacity: Math.Min(maxTokens, 1024));
            await foreach (var transition in preparation.Source.WithCancellation(ct))
            {
                ticks.Add(ToTick(transition));
                // Breaking out disposes the source enumerator. The lease is then released by the
                // using block.
                if (ticks.Count >= maxTokens) break;
            }
            return new ReplayCollectResult(true, null, ticks);
        }
    }

    /// <remarks>
    /// Shared setup for <see cref="StartAsync"/> and <see cref="CollectAsync"/>:
    /// access resolution, business-process scope resolution, source selection (hot
    /// in-memory trace list vs streaming reader). Returns either the
    /// streaming source or a refusal reason; subsequent emission strategy is the
    /// caller's concern.
    ///
    /// <para>On success the returned lease holds the replay slot and must be disposed
    /// once the source enumeration finishes or the caller abandons it.</para>
    /// </remarks>
    private async Task<SourcePreparation> PrepareSourceAsync(
        Guid contextId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        ReplayFilterScope filters,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = discoveryContextStore.Get(contextId);

        // Access is checked before the rate limiter, so a refused caller never takes a replay
        // slot.
        var (resolvedBusinessProcessId, refusal) = await ResolveAccessibleBusinessProcessAsync(contextId, context, user, ct);
        if (refusal is not null) return SourcePreparation.Fail(refusal);
        // A null refusal always comes with an id, so this cannot throw.
        var businessProcessId = resolvedBusinessProcessId!.Value;

        var userId = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(user).Id.ToString();
        // Slots are counted per user id string. A null lease means the user already holds as many
        // streams as the limiter allows.
        var lease = rateLimiter.TryAcquireStream(userId);
        if (lease is null) return SourcePreparation.Fail("rate-limit");

        // If building the source throws, the slot is released here. Once a source is returned, the
        // caller owns the lease and must dispose it.
        try
        {
            // With active filters, the in-memory context and the scope's case object type are
            // bypassed. The traces are always rebuilt for the "Case" object type, up to
            // FilteredReplayMaxEvents events.
            if (filters.IsActive)
            {
                var tracesF = await dfgWindowService.BuildFilteredTracesAsync(
                    businessProcessId, fromUtc, toUtc, "Case",
                    FilteredReplayMaxEvents, ct,
                    filters.ExcludeCaseIds, filters.IncludeActivities, filters.ExcludeActivities,
                    filters.Mode, filters.AttributeChain, filters.IncludeVariants, filters.ExcludeVariants,
                    filters.IncludeCases, filters.ExcludeCases);
                return SourcePreparation.Ok(StreamFromTracesAsync(tracesF, fromUtc, toUtc, maxTokens), lease);
            }

            var scope = await scopeResolver.ResolveAsync(businessProcessId, ct);
            var caseObjectType = scope.MaterializedCaseObjectType;
            // A context that is not in the store always replays from the event store.
            // The source is bound to the host lifetime because a started replay outlives the
            // request. Callers pass their own token when they enumerate it.
            IAsyncEnumerable<ReplayTransition> source = context is not null
                ? ChooseSource(context, fromUtc, toUtc, maxTokens, caseObjectType, applicationLifetime.ApplicationStopping)
                : ocelEventStore.StreamReplayTransitionsAsync(
                    businessProcessId, fromUtc, toUtc, maxTokens, caseObjectType, applicationLifetime.ApplicationStopping);

            return SourcePreparation.Ok(source, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resolves the replay context's business process and runs the per-user access check.
    /// Returns the business-process id on success, or a refusal reason string otherwise
    /// ("not-found" when neither the context nor the persisted pipeline run knows the id,
    /// "access-denied" when access evaluation fails).
    /// </summary>
    /// <remarks>
    /// When the context is not in the store, the business process is taken from the
    /// persisted pipeline run; a missing run refuses.
    /// </remarks>
    private async Task<(Guid? businessProcessId, string? refusal)> ResolveAccessibleBusinessProcessAsync(
        Guid contextId,
        DiscoveryContext? context,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        Guid businessProcessId;

        if (context is not null)
        {
            businessProcessId = context.BusinessProcessId;
        }
        else
        {
            // This path is only taken when the context is not held in memory. A missing run and a
            // run with no business process both end as "not-found".
            var persistedBusinessProcessId = await aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .Where(pipelineRun => pipelineRun.Id == contextId)
                .Select(pipelineRun => pipelineRun.BusinessProcessId)
                .FirstOrDefaultAsync(ct);

            if (persistedBusinessProcessId == Guid.Empty)
                return (null, "not-found");

            businessProcessId = persistedBusinessProcessId;
        }

        var userDto = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(user);
        // Access is evaluated against the business process id with the Reader role, not against
        // the context id.
        var allowed = await accessEvaluationService.IsResourceAccessible(
            userDto,
            WelveLia.Shared.Enums.AccessRuleResourceType.BusinessProcess,
            WelveLia.Shared.Enums.AccessRole.Reader,
            businessProcessId.ToString(),
            ct);

        return allowed ? (businessProcessId, null) : (null, "access-denied");
    }

    /// <inheritdoc />
    public async Task<CaseDetailResult> GetCaseDetailAsync(
        Guid contextId,
        string caseId,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        // A blank case id is refused before any store lookup or access check.
        if (string.IsNullOrWhiteSpace(caseId))
            return new CaseDetailResult(false, "not-found", null);

        var context = discoveryContextStore.Get(contextId);
        var (resolvedBusinessProcessId, refusal) = await ResolveAccessibleBusinessProcessAsync(contextId, context, user, ct);
        if (refusal is not null)
            return new CaseDetailResult(false, refusal, null);
        var businessProcessId = resolvedBusinessProcessId!.Value;

        // The case trace is read with the business process's materialized case object type,
        // the same one the replay stream uses.
        var scope = await scopeResolver.ResolveAsync(businessProcessId, ct);
        var caseObjectType = scope.MaterializedCaseObjectType;
        var steps = await ocelEventStore.GetCaseTraceAsync(businessProcessId, caseObjectType, caseId, ct);
        // An empty trace is refused here, which also keeps BuildCaseDetail from indexing into an
        // empty list.
        if (steps.Count == 0)
            return new CaseDetailResult(false, "not-found", null);

        return new CaseDetailResult(true, null, BuildCaseDetail(caseId, steps));
    }

    /// <inheritdoc />
    public async Task<CaseSearchResult> SearchCasesAsync(
        Guid contextId,
        string query,
        int limit,
        int offset,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = discoveryContextStore.Get(contextId);
        var (resolvedBusinessProcessId, refusal) = await ResolveAccessibleBusinessProcessAsync(contextId, context, user, ct);
        if (refusal is not null)
            return new CaseSearchResult(false, refusal, []);
        var businessProcessId = resolvedBusinessProcessId!.Value;

        // The search runs against the business process's materialized case object type.
        var scope = await scopeResolver.ResolveAsync(businessProcessId, ct);
        var caseObjectType = scope.MaterializedCaseObjectType;
        // For example, a limit of 0 becomes 1 and a limit of 200 becomes 50. A negative offset
        // becomes 0.
        var clampedLimit = Math.Clamp(limit, 1, 50);
        var clampedOffset = Math.Max(0, offset);
        var caseIds = await ocelEventStore.SearchCaseIdsAsync(businessProcessId, caseObjectType, query ?? string.Empty, clampedLimit, clampedOffset, ct);
        return new CaseSearchResult(true, null, caseIds);
    }

    /// <summary>
    /// Collapses one case's ordered steps into the wire DTO: display timestamps/deltas,
    /// total case duration, and the aggregate step and rework-step counts.
    /// </summary>
    private static CaseDetailDto BuildCaseDetail(string caseId, IReadOnlyList<OcelCaseStep> steps)
    {
        var caseSteps = new List<CaseStepDto>(steps.Count);

        for (var i = 0; i < steps.Count; i++)
        {
            var timestampMs = new DateTimeOffset(steps[i].TimestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
            // The first step has a delta of 0. Out-of-order timestamps give 0 instead of a
            // negative delta.
            var deltaMs = i == 0 ? 0L : Math.Max(0L, (long)(steps[i].TimestampUtc - steps[i - 1].TimestampUtc).TotalMilliseconds);
            caseSteps.Add(new CaseStepDto(steps[i].Activity, timestampMs, deltaMs));
        }

        // This spans the first to the last step, e.g. steps at 10:00 and 10:05 give 300000.
        var totalDurationMs = (long)(steps[^1].TimestampUtc - steps[0].TimestampUtc).TotalMilliseconds;
        var stepCount = steps.Count;
        // Rework is the count of repeated activities, compared ordinally and case-sensitively. For
        // example, A, B, A, C gives 4 - 3 = 1.
        var reworkSteps = stepCount - steps.Select(step => step.Activity).Distinct(StringComparer.Ordinal).Count();

        return new CaseDetailDto(caseId, caseSteps, totalDurationMs, stepCount, reworkSteps);
    }

    /// <summary>
    /// The timestamp is read as UTC and converted to epoch milliseconds. Each transition's weight
    /// and duration are sent as deltas.
    /// </summary>
    private static ReplayTickPayload ToTick(ReplayTransition transition) => new(
        Source: transition.SourceActivity,
        Target: transition.TargetActivity,
        TimestampMs: new DateTimeOffset(transition.TimestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds(),
        Weight: transition.Weight,
        DurationMs: transition.DurationMs,
        CaseId: transition.CaseId);

    private async Task BroadcastReplayAsync(
        Guid contextId,
        IAsyncEnumerable<ReplayTransition> source,
        int maxTokens,
        CancellationToken ct)
    {
        var emitted = 0;
        // The end marker below is only reached after normal completion or the maxTokens cutoff. A
        // cancellation throws past it, so viewers get no end marker in that case.
        await foreach (var transition in source.WithCancellation(ct))
        {
            // This stops before sending if cancellation arrives between items.
            ct.ThrowIfCancellationRequested();
            await hubBroadcaster.SendReplayTickAsync(contextId, ToTick(transition), ct);
            emitted++;
            if (emitted >= maxTokens) break;
        }

        // The end marker is sent without the cancellation token.
        await hubBroadcaster.SendReplayEndAsync(contextId, CancellationToken.None);
        logger.LogInformation("Replay broadcast finished for context {ContextId}: {Emitted} ticks", contextId, emitted);
    }

    private IAsyncEnumerable<ReplayTransition> ChooseSource(
        DiscoveryContext context,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        string caseObjectType,
        CancellationToken cancellationToken)
    {
        // Hot path: a context whose traces are still in memory (below the trace limit) replays
        // straight from the list. Anything else streams from the event store.
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        // A missing list, or one with InMemoryTraceLimit or more traces (e.g. exactly 100000),
        // streams from the event store instead.
        if (traces is not null && traces.Count < InMemoryTraceLimit)
            return StreamFromTracesAsync(traces, fromUtc, toUtc, maxTokens);

        return ocelEventStore.StreamReplayTransitionsAsync(
            context.BusinessProcessId, fromUtc, toUtc, maxTokens, caseObjectType, cancellationToken);
    }

    private static async IAsyncEnumerable<ReplayTransition> StreamFromTracesAsync(
        IReadOnlyList<EventTrace> traces,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens)
    {
        // Every in-window transition is buffered before the first one is yielded, because the
        // ordering spans all traces. maxTokens limits only what is emitted, not what is buffered.
        var pending = new List<ReplayTransition>();

        // A trace with fewer than two events contributes nothing.
        foreach (var trace in traces)
            for (var i = 1; i < trace.Events.Count; i++)
            {
                var previous = trace.Events[i - 1];
                var current = trace.Events[i];
                // The window is [fromUtc, toUtc) and is tested on the target event only. A
                // transition whose source event lies before fromUtc still counts, and its duration
                // covers that gap.
                if (current.Timestamp < fromUtc || current.Timestamp >= toUtc) continue;
                // Each transition has weight 1. Its duration is clamped at 0 when the events are
                // out of order.
                pending.Add(new ReplayTransition(
                    previous.ActivityName,
                    current.ActivityName,
                    current.Timestamp,
                    1,
                    Math.Max(0d, (current.Timestamp - previous.Timestamp).TotalMilliseconds),
                    trace.CaseId));
            }

        // Sort ascending by timestamp.
        pending.Sort((left, right) => left.TimestampUtc.CompareTo(right.TimestampUtc));

        var emitted = 0;
        // Transitions with equal timestamps have no fixed order, since List.Sort is not stable.
        foreach (var transition in pending)
        {
            if (emitted >= maxTokens) break;
            yield return transition;
            emitted++;
        }

        // This is the method's only await. All the work above runs synchronously on the first
        // MoveNextAsync.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Either Reason is set, or Source and Lease are both set, never a mix.
    /// </summary>
    private sealed record SourcePreparation(
        string? Reason,
        IAsyncEnumerable<ReplayTransition>? Source,
        IDisposable? Lease)
    {
        public static SourcePreparation Fail(string reason) => new(reason, null, null);

        public static SourcePreparation Ok(IAsyncEnumerable<ReplayTransition> source, IDisposable lease) =>
            new(null, source, lease);
    }
}
