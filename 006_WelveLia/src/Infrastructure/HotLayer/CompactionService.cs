/*
 * Moves buffered hot-layer events for an aggregate branch into the event store once nobody is
 * connected to it. CompactAsync checks presence unless forced, loads the buffered events, shrinks
 * them with CompactEvents, appends the result at the current stream version, clears the buffer,
 * then projects the persisted events. CompactInactiveAggregatesAsync finds candidates through the
 * presence tracker and the hot layer's active list, and runs CompactAsync on each one.
 * CompactEvents groups element events by element id, collapses each group through
 * CompactElementGroup, and restores the input order by index.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Projections;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>
/// Service for compacting Hot Layer events into the event store.
/// Processes inactive aggregates to merge event history
/// and reduce storage overhead.
/// </summary>
public class CompactionService : ICompactionService
{
    /// <summary>
    /// Null when no hot layer store is supplied; both public methods check this first and return
    /// early without touching the store.
    /// </summary>
    private readonly IHotLayerStore _hotLayerStore;
    private readonly IPresenceTracker _presenceTracker;
    private readonly IEventStore _eventStore;
    private readonly EventDispatcherProjector _projector;
    private readonly ILogger<CompactionService> _logger;

    /// <summary>
    /// The hot layer store is optional, so the service can be built without one; the null checks in
    /// the methods handle its absence.
    /// </summary>
    public CompactionService(
        IPresenceTracker presenceTracker,
        IEventStore eventStore,
        EventDispatcherProjector projector,
        ILogger<CompactionService> logger,
        IHotLayerStore? hotLayerStore = null)
    {
        _hotLayerStore = hotLayerStore!;
        _presenceTracker = presenceTracker;
        _eventStore = eventStore;
        _projector = projector;
        _logger = logger;
    }

    /// <summary>
    /// Handled outcomes come back as a result instead of an exception: skipped because users are
    /// present, empty buffer, concurrency conflict, or any other failure. With force set to true
    /// the presence check is bypassed, so compaction runs even while users are connected.
    /// </summary>
    public async Task<CompactionResult> CompactAsync(
        Guid aggregateId,
        Guid branchId,
        CancellationToken ct = default,
        bool force = false)
    {
        // Taken before any work so the Duration values set below include the presence lookup,
        // loading and persistence.
        var startTime = DateTimeOffset.UtcNow;

        if (_hotLayerStore == null)
        {
            return new CompactionResult
            {
                AggregateId = aggregateId,
                BranchId = branchId,
                Success = true,
                EventsProcessed = 0,
                EventsCompacted = 0,
                Error = "Hot Layer not configured - compaction skipped"
            };
        }

        try
        {
            _logger.LogInformation(
                "Starting compaction: AggregateId={AggregateId}, BranchId={BranchId}, Force={Force}",
                aggregateId, branchId, force);

            if (!force)
            {
                var userCount = await _presenceTracker.GetUserCountAsync(aggregateId, branchId, ct);
                // Any connected user blocks compaction and yields a non-success result.
                if (userCount > 0)
                {
                    _logger.LogDebug(
                        "Skipping compaction - users still present: AggregateId={AggregateId}, UserCount={UserCount}",
                        aggregateId, userCount);
                    
                    return new CompactionResult
                    {
                        AggregateId = aggregateId,
                        BranchId = branchId,
                        Success = false,
                        Error = $"Cannot compact while {userCount} users are present",
                        Duration = DateTimeOffset.UtcNow - startTime
                    };
                }
            }

            // The loaded list supplies both the events to compact and, through its last item, the
            // position passed to ClearAsync.
            var events = await _hotLayerStore.LoadEventsAsync(aggregateId, branchId, null, ct);

            // An empty buffer counts as success with zero counts, and nothing is written or
            // cleared.
            if (events.Count == 0)
            {
                _logger.LogDebug(
                    "No events to compact: AggregateId={AggregateId}, BranchId={BranchId}",
                    aggregateId, branchId);
                return new CompactionResult
                {
                    AggregateId = aggregateId,
                    BranchId = branchId,
                    Success = true,
                    EventsProcessed = 0,
                    EventsCompacted = 0,
                    Duration = DateTimeOffset.UtcNow - startTime
                };
            }

            // Apply cancellation rules: created-then-deleted = noop, 
            // and consecutive operations on same element+subelement get merged
            var compactedEvents = CompactEvents(events.Select(e => e.Event).ToList());

            _logger.LogInformation(
                "Compacting events: Original={Original}, Compacted={Compacted}",
                events.Count, compactedEvents.Count);

            if (compactedEvents.Count > 0)
            {
                var operationId = Guid.NewGuid();
                // The version read here is passed to the append; a concurrency exception from that
                // call is handled by the dedicated catch below and produces a non-success result.
                var currentVersion = await _eventStore.GetStreamVersionAsync(aggregateId, branchId, ct);
                var persistedEvents = await _eventStore.AppendEventsAsync(
                    aggregateId, branchId, compactedEvents, operationId, currentVersion, ct);

                // The buffer is cleared as soon as the append returns, so a later failure does not
                // leave already appended events to be compacted again.
                await _hotLayerStore.ClearAsync(aggregateId, branchId, events.LastOrDefault()?.Position, ct);

                _logger.LogInformation(
                    "Saved {Count} compacted events to EventStore: AggregateId={AggregateId}, OperationId={OperationId}",
                    compactedEvents.Count, aggregateId, operationId);

                // Projects the events returned by the append rather than compactedEvents, so
                // projections see what the store persisted.
                await _projector.ProjectAsync(aggregateId, branchId, persistedEvents, ct);
                
                _logger.LogInformation(
                    "Updated projections for AggregateId={AggregateId}, BranchId={BranchId}",
                    aggregateId, branchId);
            }

            var lastPosition = events.LastOrDefault()?.Position;
            
            // When events were appended the buffer was already cleared right after the append;
            // otherwise it is cleared here. The position is that of the last event loaded.
            if (compactedEvents.Count == 0)
                await _hotLayerStore.ClearAsync(aggregateId, branchId, lastPosition, ct);

            var duration = DateTimeOffset.UtcNow - startTime;

            _logger.LogInformation(
                "Compaction completed: AggregateId={AggregateId}, Original={Original}, Compacted={Compacted}, Duration={Duration}ms",
                aggregateId, events.Count, compactedEvents.Count, duration.TotalMilliseconds);

            // EventsProcessed is the buffered count and EventsCompacted the count after merging;
            // for example, 5 buffered events that collapse to 2 give 5 and 2.
            return new CompactionResult
            {
                AggregateId = aggregateId,
                BranchId = branchId,
                Success = true,
                EventsProcessed = events.Count,
                EventsCompacted = compactedEvents.Count,
                Duration = duration
            };
        }
        catch (Domain.ProcessModeling.Exceptions.AggregateConcurrencyException ex)
        {
            // Concurrency conflict - user is actively modifying, skip compaction
            _logger.LogWarning(
                "Compaction skipped due to concurrency conflict (user activity detected): AggregateId={AggregateId}, BranchId={BranchId}, Expected={Expected}, Actual={Actual}",
                aggregateId, branchId, ex.ExpectedVersion, ex.ActualVersion);

            return new CompactionResult
            {
                AggregateId = aggregateId,
                BranchId = branchId,
                Success = false,
                Error = $"Concurrency conflict: expected version {ex.ExpectedVersion}, actual {ex.ActualVersion}",
                Duration = DateTimeOffset.UtcNow - startTime
            };
        }
        catch (Exception ex)
        {
            // Any other failure, including one from clearing or projecting after a successful
            // append, is logged and reported with the exception message.
            _logger.LogError(ex,
                "Compaction failed: AggregateId={AggregateId}, BranchId={BranchId}",
                aggregateId, branchId);

            return new CompactionResult
            {
                AggregateId = aggregateId,
                BranchId = branchId,
                Success = false,
                Error = ex.Message,
                Duration = DateTimeOffset.UtcNow - startTime
            };
        }
    }

    /// <summary>
    /// Collects candidates in two passes: first, maps the presence tracker reports as having no
    /// users and that still have buffered events; second, hot-layer active aggregates not handled
    /// in the first pass that currently have zero users. Each runs CompactAsync without force, so
    /// presence is checked again just before compacting.
    /// </summary>
    public async Task<IReadOnlyList<CompactionResult>> CompactInactiveAggregatesAsync(
        CancellationToken ct = default)
    {
        if (_hotLayerStore == null)
        {
            _logger.LogDebug("Hot Layer not configured - skipping inactive aggregates compaction");
            return Array.Empty<CompactionResult>();
        }

        // Declared outside the try so the catch can still return the results gathered before a
        // failure.
        var results = new List<CompactionResult>();

        try
        {
            var inactiveMaps = await _presenceTracker.GetMapsWithNoUsersAsync(ct);

            _logger.LogInformation(
                "Found {Count} maps with no users for potential compaction",
                inactiveMaps.Count);

            foreach (var (mapId, branchId) in inactiveMaps)
            {
                // Maps with no users but an empty buffer are skipped and produce no result entry.
                if (await _hotLayerStore.HasEventsAsync(mapId, branchId, ct))
                {
                    var result = await CompactAsync(mapId, branchId, ct);
                    results.Add(result);
                }
            }

            var activeAggregates = await _hotLayerStore.GetActiveAggregatesAsync(ct);

            foreach (var (aggregateId, branchId) in activeAggregates)
            {
                // A pair already tried in the first pass, whether it succeeded or not, is not
                // compacted a second time.
                if (results.Any(r => r.AggregateId == aggregateId && r.BranchId == branchId))
                    continue;

                var userCount = await _presenceTracker.GetUserCountAsync(aggregateId, branchId, ct);
                if (userCount == 0)
                {
                    var result = await CompactAsync(aggregateId, branchId, ct);
                    results.Add(result);
                }
            }

            _logger.LogInformation(
                "Completed compaction of inactive aggregates: Processed={Processed}, Successful={Successful}",
                results.Count, results.Count(r => r.Success));

            return results;
        }
        catch (Exception ex)
        {
            // CompactAsync catches its own errors, so this catch covers failures in the presence
            // tracker and hot layer lookups; the partial results are still returned.
            _logger.LogError(ex, "Failed to compact inactive aggregates");
            return results;
        }
    }

    /// <summary>
    /// Keeps events not tied to an element unchanged, collapses each element's events on their own,
    /// then sorts by original index. Example: [create A(0), rename A(1), other(2), rename A(3),
    /// delete B(4)] gives create A(0), other(2), rename A(3), delete B(4). The later rename
    /// replaces the earlier one, and B's delete has no create in the buffer to cancel it.
    /// </summary>
    internal static List<DomainEvent> CompactEvents(IReadOnlyList<DomainEvent> events)
    {
        if (events.Count == 0)
            return [];

        // Grouped by ElementId; each entry keeps its index in the input list so the order can be
        // restored after grouping.
        var elementGroups = new Dictionary<Guid, List<(int Index, DomainEvent Event)>>();
        var nonElementEvents = new List<(int Index, DomainEvent Event)>();

        for (var i = 0; i < events.Count; i++)
        {
            if (events[i] is IElementEvent elementEvent)
            {
                var elementId = elementEvent.ElementId;
                if (!elementGroups.TryGetValue(elementId, out var group))
                {
                    group = [];
                    elementGroups[elementId] = group;
                }
                group.Add((i, events[i]));
            }
            else
            {
                nonElementEvents.Add((i, events[i]));
            }
        }

        var compacted = nonElementEvents.ToList();

        foreach (var (elementId, group) in elementGroups)
        {
            compacted.AddRange(CompactElementGroup(group));
        }

        // The output order comes from this index sort alone, not from the dictionary's iteration
        // order.
        compacted.Sort((a, b) => a.Index.CompareTo(b.Index));

        return compacted.Select(e => e.Event).ToList();
    }

    /// <summary>
    /// Walks one element's events in order while tracking its lifecycle. A delete after a create in
    /// the same buffer cancels both, along with everything recorded between them. A delete with no
    /// earlier create is kept. A create after a kept delete emits that delete and starts fresh.
    /// Other events are deduplicated by type and sub-element key, keeping the last one together
    /// with its index.
    /// </summary>
    private static List<(int Index, DomainEvent Event)> CompactElementGroup(
        List<(int Index, DomainEvent Event)> group)
    {
        string? lifecycleState = null;
        (int Index, DomainEvent Event)? lifecycleEvent = null;
        (int Index, DomainEvent Event)? removeEvent = null;
        // Key is the event type plus the sub-element key, which is null for events without one, so
        // for those events only the latest of each type survives.
        var subElementGroups = new Dictionary<(Type, object?), (int Index, DomainEvent Event)>();
        var result = new List<(int Index, DomainEvent Event)>();

        foreach (var (index, evt) in group)
        {
            switch (evt)
            {
                case IElementCreatedEvent:
                    // Delete then create: the delete is emitted now so it still comes before the
                    // new create, which becomes the tracked lifecycle event.
                    if (lifecycleState == "removed")
                    {
                        result.Add(removeEvent!.Value);
                    }
                    lifecycleState = "created";
                    lifecycleEvent = (index, evt);
                    removeEvent = null;
                    // Changes recorded before this create belong to the element's earlier life and
                    // are dropped.
                    subElementGroups.Clear();
                    break;

                case IElementDeletedEvent:
                    // Created and deleted within the same buffer: nothing about the element is
                    // kept, and the state returns to null, so later events are treated as plain
                    // changes.
                    if (lifecycleState == "created")
                    {
                        lifecycleState = null;
                        lifecycleEvent = null;
                        subElementGroups.Clear();
                    }
                    else
                    {
                        lifecycleState = "removed";
                        removeEvent = (index, evt);
                        subElementGroups.Clear();
                    }
                    break;

                default:
                    var key = (evt.GetType(), (evt as ISubElementEvent)?.SubElementKey);
                    subElementGroups[key] = (index, evt);
                    break;
            }
        }

        // The final state decides the output. Created keeps the create and the latest changes.
        // Removed keeps only the delete and drops changes recorded after it. Null keeps the
        // changes alone.
        switch (lifecycleState)
        {
            case "created":
                result.Add(lifecycleEvent!.Value);
                result.AddRange(subElementGroups.Values);
                break;

            case "removed":
                result.Add(removeEvent!.Value);
                break;

            default:
                result.AddRange(subElementGroups.Values);
                break;
        }

        return result;
    }
}
