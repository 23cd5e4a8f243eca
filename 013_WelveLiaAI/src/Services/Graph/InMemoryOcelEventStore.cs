/*
 * Keeps OCEL events, event-object links, objects and object relations in process memory and
 * answers every store and aggregate query with LINQ over those collections. Events, links and
 * relations sit in append-only concurrent queues. Objects sit in a dictionary keyed by business
 * process and object id, so a later upsert replaces an earlier one. Reads filter by business
 * process first, then narrow by time window, source system, object type, case or ingestion job,
 * and put events through OrderByEventOrder before a limit is applied. Deletes rebuild a queue
 * through Refill, while aggregate reads take their events and links from SelectScope and pass them
 * to builders such as OcDfgBuilder and ObjectLifecycleBuilder.
 */
using System.Collections.Concurrent;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Ocpm;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Graph;

/// <summary>In-memory OCEL event store for tests and local development.</summary>
public sealed class InMemoryOcelEventStore : IOcelEventStore, IOcpmAggregateReader
{
    /// <summary>
    /// Every inserted event in insertion order. Nothing removes repeats of an EventId on insert, so
    /// the same event enqueued twice is seen twice by every query.
    /// </summary>
    private readonly ConcurrentQueue<OcelEvent> _events = new();
    /// <summary>
    /// Event-to-object links. Queries join them to _events through BusinessProcessId and EventId,
    /// and inserts do not check that the linked event is stored.
    /// </summary>
    private readonly ConcurrentQueue<OcelEventObject> _eventObjects = new();
    /// <summary>
    /// Keyed by process and object id only, not by object type, so two objects sharing an id within
    /// one process overwrite each other.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid BusinessProcessId, string ObjectId), OcelObject> _objects = new();
    /// <summary>
    /// Object relations. They are read by the relation queries and by GetObjectInteractionsAsync,
    /// and trimmed by the delete methods through Refill.
    /// </summary>
    private readonly ConcurrentQueue<OcelObjectRelation> _relations = new();

    /// <inheritdoc />
    public string EngineName => "memory";

    /// <inheritdoc />
    public Task EnsureTablesExistAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <inheritdoc />
    public Task BulkInsertEventsAsync(IReadOnlyList<OcelEvent> events, CancellationToken cancellationToken = default)
    {
        // Appends the batch as given. Calling this twice with the same batch stores every event
        // twice, and GetIngestionQualityAsync would then report those copies as duplicates.
        foreach (OcelEvent ocelEvent in events)
            _events.Enqueue(ocelEvent);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEvent>> GetEventsAsync(
        Guid businessProcessId,
        DateTime from,
        DateTime to,
        int limit,
        CancellationToken cancellationToken = default) => GetEventsAsync(businessProcessId, from, to, limit, sourceSystems: null, cancellationToken);

    /// <summary>Reads OCEL events for a process window with optional source-system filter.</summary>
    public Task<IReadOnlyList<OcelEvent>> GetEventsAsync(
        Guid businessProcessId,
        DateTime from,
        DateTime to,
        int limit,
        IReadOnlyCollection<string>? sourceSystems,
        CancellationToken cancellationToken)
    {
        // A null or empty list means no source filter. Matching is ordinal, so source names
        // differing only in case do not match.
        HashSet<string>? sourceSet = sourceSystems is { Count: > 0 }
            ? new HashSet<string>(sourceSystems, StringComparer.Ordinal)
            : null;

        // The window is half-open: an event stamped exactly at `to` is left out. Ordering runs
        // before Take, so the result holds the first `limit` events in OrderByEventOrder's order,
        // and a limit of zero or less yields an empty list.
        return Task.FromResult<IReadOnlyList<OcelEvent>>(_events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId
                                && ocelEvent.Timestamp >= from
                                && ocelEvent.Timestamp < to
                                && (sourceSet is null || sourceSet.Contains(ocelEvent.SourceSystem)))
            .OrderByEventOrder()
            .Take(limit)
            .ToList());
    }

    /// <inheritdoc />
    public Task<EventLogPage> QueryEventLogAsync(EventLogQuery query, CancellationToken cancellationToken = default)
    {
        // The filters below are chained lazily on top of this query and only run at the ToList
        // further down, each adding an AND condition.
        IEnumerable<OcelEvent> filtered = _events.Where(ocelEvent => ocelEvent.BusinessProcessId == query.BusinessProcessId);

        // From is inclusive and To exclusive. Each bound is applied only when it is set, so a
        // query with neither bound spans every stored event of the process.
        if (query.From is { } fromUtc)
            filtered = filtered.Where(ocelEvent => ocelEvent.Timestamp >= fromUtc);
        if (query.To is { } toUtc)
            filtered = filtered.Where(ocelEvent => ocelEvent.Timestamp < toUtc);

        // An empty source list is treated the same as no source filter.
        if (query.SourceSystems is { Count: > 0 } sourceSystems)
        {
            HashSet<string> sourceSet = new(sourceSystems, StringComparer.Ordinal);
            filtered = filtered.Where(ocelEvent => sourceSet.Contains(ocelEvent.SourceSystem));
        }

        // Once a job filter is given, events whose IngestionJobId is null never match it.
        if (query.IngestionJobIds is { Count: > 0 } ingestionJobIds)
        {
            HashSet<Guid> jobSet = new(ingestionJobIds);
            filtered = filtered.Where(ocelEvent =>
                ocelEvent.IngestionJobId is Guid jobId && jobSet.Contains(jobId));
        }

        // Tiers are compared on AttributionTier cast to byte, the same form GetEventLogSchemaAsync
        // reports as available tiers.
        if (query.Tiers is { Count: > 0 } tiers)
        {
            HashSet<byte> tierSet = new(tiers);
            filtered = filtered.Where(ocelEvent => tierSet.Contains((byte)ocelEvent.AttributionTier));
        }

        // A blank or whitespace-only search adds no filter.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The term is trimmed and matched case-insensitively against the activity or any
            // metadata value, so " pay " matches an activity "Payment". Metadata keys are not
            // searched.
            string term = query.Search.Trim();
            filtered = filtered.Where(ocelEvent =>
                ocelEvent.Activity.Contains(term, StringComparison.OrdinalIgnoreCase)
                || ocelEvent.Metadata.Values.Any(value => value.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        // Every metadata filter must hold. The key must be present and its value equal ordinally,
        // so two filters on one key with different values always give an empty result.
        if (query.MetadataFilters is { Count: > 0 } metadataFilters)
        {
            foreach (EventLogMetadataFilter filter in metadataFilters)
            {
                // Each added Where keeps its own filter, so every metadata predicate stays in
                // force when the chain finally runs.
                EventLogMetadataFilter capturedFilter = filter;
                filtered = filtered.Where(ocelEvent =>
                    ocelEvent.Metadata.TryGetValue(capturedFilter.Key, out string? value)
                    && string.Equals(value, capturedFilter.Value, StringComparison.Ordinal));
            }
        }

        // Materializes every match once. totalCount is taken before paging, so it stays the same
        // whatever offset and limit are asked for.
        List<OcelEvent> all = filtered.ToList();
        long totalCount = all.LongCount();

        // A metadata sort key overrides SortField. Values sort as strings, and events lacking the
        // key sort as an empty string, which places them ahead of every non-empty value when
        // ascending.
        Func<OcelEvent, IComparable> keySelector = string.IsNullOrEmpty(query.SortMetadataKey)
            ? SortKeySelector(query.SortField)
            : ocelEvent => ocelEvent.Metadata.TryGetValue(query.SortMetadataKey!, out string? value)
                ? value
                : string.Empty;

        // EventId breaks ties between equal keys, giving a fixed order so that consecutive pages
        // neither overlap nor skip events.
        IOrderedEnumerable<OcelEvent> sorted = query.SortDescending
            ? all.OrderByDescending(keySelector).ThenBy(ocelEvent => ocelEvent.EventId)
            : all.OrderBy(keySelector).ThenBy(ocelEvent => ocelEvent.EventId);

        // The page size is kept within 1 to 1000: a limit of 0 becomes 1 and 5000 becomes 1000.
        int safeLimit = Math.Clamp(query.Limit, 1, 1000);
        // A negative offset becomes 0. With offset 50 and limit 25, the page holds the 51st to the
        // 75th event in sorted order.
        int safeOffset = Math.Max(0, query.Offset);
        IReadOnlyList<OcelEvent> page = sorted
            .Skip(safeOffset)
            .Take(safeLimit)
            .ToList();
        return Task.FromResult(new EventLogPage(page, totalCount));
    }

    /// <inheritdoc />
    public Task<EventLogSchema> GetEventLogSchemaAsync(Guid businessProcessId, CancellationToken cancellationToken = default)
    {
        // The schema describes only events of this process; an empty result gives three empty
        // lists.
        List<OcelEvent> events = _events.Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId).ToList();
        // Distinct metadata keys across all events of the process, deduplicated and sorted
        // ordinally.
        IReadOnlyList<string> attributeKeys = events
            .SelectMany(ocelEvent => ocelEvent.Metadata.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();
        IReadOnlyList<string> sourceSystems = events
            .Select(ocelEvent => ocelEvent.SourceSystem)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(source => source, StringComparer.Ordinal)
            .ToList();
        // Distinct attribution tiers in ascending numeric order.
        IReadOnlyList<byte> availableTiers = events
            .Select(ocelEvent => (byte)ocelEvent.AttributionTier)
            .Distinct()
            .OrderBy(tier => tier)
            .ToList();

        return Task.FromResult(new EventLogSchema(attributeKeys, sourceSystems, availableTiers));
    }

    /// <summary>
    /// Turns a sort field into a key. A missing DurationSeconds becomes long.MinValue so those
    /// events sort first when ascending, and any field not listed falls back to Timestamp.
    /// </summary>
    private static Func<OcelEvent, IComparable> SortKeySelector(EventLogSortField field) => field switch
    {
        EventLogSortField.Activity => ocelEvent => ocelEvent.Activity,
        EventLogSortField.Duration => ocelEvent => ocelEvent.DurationSeconds ?? long.MinValue,
        EventLogSortField.SourceSystem => ocelEvent => ocelEvent.SourceSystem,
        EventLogSortField.ProcessedAt => ocelEvent => ocelEvent.ProcessedAt,
        _ => ocelEvent => ocelEvent.Timestamp,
    };

    /// <inheritdoc />
    public Task<bool> HasEventsForIngestionJobAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(_events.Any(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId && ocelEvent.IngestionJobId == ingestionJobId));

    /// <inheritdoc />
    public Task<bool> HasEventsAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_events.Any(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId));

    /// <inheritdoc />
    public Task BulkInsertEventObjectsAsync(IReadOnlyList<OcelEventObject> links, CancellationToken cancellationToken = default)
    {
        // Appends links as given, with no deduplication and no check that the event exists.
        foreach (OcelEventObject link in links)
            _eventObjects.Enqueue(link);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetEventObjectsAsync(
        Guid businessProcessId,
        Guid eventId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && link.EventId == eventId)
            .ToList());

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetEventObjectsByEventIdsAsync(
        Guid businessProcessId,
        IReadOnlyList<Guid> eventIds,
        CancellationToken cancellationToken = default)
    {
        // Repeated ids in the request collapse in the set, so each matching link is returned once
        // however often its event id was asked for.
        HashSet<Guid> idSet = eventIds.ToHashSet();
        return Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && idSet.Contains(link.EventId))
            .ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByWindowAsync(
        Guid businessProcessId,
        string objectType,
        DateTime from,
        DateTime to,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // The limit caps events across all object types before the type filter runs. With limit
        // 100, if 60 of the first 100 events carry no link of the requested type, only links for
        // the other 40 events come back.
        HashSet<Guid> windowEventIds = _events
            .Where(ocelEvent =>
                ocelEvent.BusinessProcessId == businessProcessId &&
                ocelEvent.Timestamp >= from &&
                ocelEvent.Timestamp < to)
            .OrderByEventOrder()
            .Take(limit)
            .Select(ocelEvent => ocelEvent.EventId)
            .ToHashSet();

        // Keeps links of the requested type whose event lies inside the limited window.
        return Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link =>
                link.BusinessProcessId == businessProcessId &&
                link.ObjectType == objectType &&
                windowEventIds.Contains(link.EventId))
            .ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<EventTrace>> GetLensTracesAsync(
        Guid businessProcessId,
        string objectType,
        DateTime from,
        DateTime to,
        PeriodScopeMode mode,
        int maxEvents,
        bool includeAttributes,
        CancellationToken cancellationToken = default) =>
        LensTraceComposer.ComposeAsync(
            this,
            businessProcessId,
            from,
            to,
            objectType,
            maxEvents,
            mode,
            includeAttributes,
            cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByCaseIdsAsync(
        Guid businessProcessId,
        string objectType,
        IReadOnlyCollection<string> caseIds,
        CancellationToken cancellationToken = default)
    {
        // Case ids are matched exactly and ordinally against link ObjectIds.
        HashSet<string> caseSet = caseIds.ToHashSet(StringComparer.Ordinal);
        return Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && link.ObjectType == objectType && caseSet.Contains(link.ObjectId))
            .ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetObjectEventsAsync(
        Guid businessProcessId,
        string objectId,
        string objectType,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId
                           && link.ObjectId == objectId
                           && link.ObjectType == objectType)
            .ToList());

    /// <inheritdoc />
    public Task UpsertObjectsAsync(IReadOnlyList<OcelObject> objects, CancellationToken cancellationToken = default)
    {
        // The last object with a given process and id wins, both within one batch and over earlier
        // calls.
        foreach (OcelObject ocelObject in objects)
            _objects[(ocelObject.BusinessProcessId, ocelObject.ObjectId)] = ocelObject;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<OcelObject?> GetObjectAsync(
        Guid businessProcessId,
        string objectId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(_objects.TryGetValue((businessProcessId, objectId), out OcelObject? value) ? value : null);

    /// <inheritdoc />
    /// <summary>
    /// Removes all seeded Employee object identities and their links to events.
    /// </summary>
    /// <param name="employeeRowId">Public table row identifier (UUID v7) of the Employee.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task PurgeEmployeeObjectsAsync(string employeeRowId, CancellationToken cancellationToken = default)
    {
        // Removes the object under this id in every business process, but only where its type is
        // "Employee"; an object of another type with the same id stays. Keys are listed before any
        // removal happens.
        foreach ((Guid process, string objectId) key in _objects.Keys.Where(key =>
                     key.ObjectId == employeeRowId && _objects.TryGetValue(key, out OcelObject? existing) && existing.ObjectType == "Employee").ToList())
        {
            _objects.TryRemove(key, out _);
        }

        // Keeps every link that is not an Employee link with this id, across all processes, in
        // queue order.
        List<OcelEventObject> remaining = _eventObjects
            .Where(link => link.ObjectType != "Employee" || link.ObjectId != employeeRowId)
            .ToList();
        // Drains the queue so that only the kept links are put back, in the same way Refill does.
        while (_eventObjects.TryDequeue(out _))
        {
        }

        foreach (OcelEventObject link in remaining)
            _eventObjects.Enqueue(link);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteByBusinessProcessAsync(Guid businessProcessId, CancellationToken cancellationToken = default)
    {
        // Keys are listed first and then removed, taking every object of the process.
        foreach (var key in _objects.Keys.Where(key => key.BusinessProcessId == businessProcessId).ToList())
            _objects.TryRemove(key, out _);

        // Each Refill keeps only the rows of other processes, in their original order.
        Refill(_events, ocelEvent => ocelEvent.BusinessProcessId != businessProcessId);
        Refill(_eventObjects, link => link.BusinessProcessId != businessProcessId);
        Refill(_relations, relation => relation.BusinessProcessId != businessProcessId);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteByIngestionJobAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        // Keeps any row that does not match both the process and the job. Rows with a null
        // IngestionJobId are kept, since null never equals the job id. Objects are left in place.
        Refill(_events, ocelEvent =>
            ocelEvent.BusinessProcessId != businessProcessId || ocelEvent.IngestionJobId != ingestionJobId);
        Refill(_eventObjects, link =>
            link.BusinessProcessId != businessProcessId || link.IngestionJobId != ingestionJobId);
        Refill(_relations, relation =>
            relation.BusinessProcessId != businessProcessId || relation.IngestionJobId != ingestionJobId);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteEventsNotInJobsAsync(
        Guid businessProcessId,
        IReadOnlyList<Guid> keepJobIds,
        CancellationToken cancellationToken = default)
    {
        // Job ids to keep; an empty list keeps none, so every event of the process is deleted.
        HashSet<Guid> keep = keepJobIds.ToHashSet();
        // A null job id counts as deletable. With keep {A}, rows of job A stay, while rows of job
        // B or of no job go.
        bool shouldDelete(Guid? jobId) => jobId is null || !keep.Contains(jobId.Value);

        // Events of other processes are always kept.
        Refill(_events, ocelEvent =>
            ocelEvent.BusinessProcessId != businessProcessId || !shouldDelete(ocelEvent.IngestionJobId));
        // Employee links survive whatever their job; every other link follows the job rule.
        Refill(_eventObjects, link =>
            link.BusinessProcessId != businessProcessId || link.ObjectType == "Employee"
                || !shouldDelete(link.IngestionJobId));
        // Only co-occurrence relations can be deleted here. Relations of any other type in the
        // process stay whatever their job.
        Refill(_relations, relation =>
            relation.BusinessProcessId != businessProcessId
            || relation.RelationType != "co-occurrence"
            || !shouldDelete(relation.IngestionJobId));

        // Derived placeholder identities are rebuilt after row replay; drop stale derived rows too.
        foreach (var key in _objects.Keys
                     .Where(key => key.BusinessProcessId == businessProcessId
                                   && _objects.TryGetValue(key, out OcelObject? existing)
                                   && existing.ObjectType != "Employee")
                     .ToList())
        {
            // Every object of the process except Employee objects is removed.
            // UpsertObjectsFromLinksAsync can write objects again from the remaining links.
            _objects.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<int> UpsertObjectsFromLinksAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        // Event ids of this job. Links are matched to the job through these events, not through
        // the links' own IngestionJobId.
        HashSet<Guid> jobEventIds = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId && ocelEvent.IngestionJobId == ingestionJobId)
            .Select(ocelEvent => ocelEvent.EventId)
            .ToHashSet();

        // One timestamp serves as both time fields of every object written in this call.
        DateTime now = DateTime.UtcNow;
        // Distinct object id and type pairs linked to the job's events.
        List<(string ObjectId, string ObjectType)> links = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && jobEventIds.Contains(link.EventId))
            .Select(link => (link.ObjectId, link.ObjectType))
            .Distinct()
            .ToList();
        foreach ((string objectId, string objectType) in links)
        {
            // Replaces any stored object with the same process and id, dropping its attributes and
            // earlier timestamps.
            _objects[(businessProcessId, objectId)] = new OcelObject(
                businessProcessId,
                objectId,
                objectType,
                new Dictionary<string, string>(),
                now,
                now);
        }

        // Counts pairs, not stored objects: links ("42", Order) and ("42", Invoice) return 2, yet
        // only one object remains, the one written last.
        return Task.FromResult(links.Count);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<EventTrace>> GetTracesByIngestionJobAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        int maxEvents,
        CancellationToken cancellationToken = default)
    {
        // Maps each event to one of its Case links. An event with several Case links keeps the
        // first in queue order, so it appears in only one trace.
        Dictionary<Guid, string> caseByEvent = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && link.ObjectType == "Case")
            .GroupBy(link => link.EventId)
            .ToDictionary(group => group.Key, group => group.First().ObjectId);

        // Only job events that have a Case link are taken, and maxEvents caps the total across all
        // cases after ordering.
        List<OcelEvent> jobEvents = _events
            .Where(ocelEvent =>
                ocelEvent.BusinessProcessId == businessProcessId
                && ocelEvent.IngestionJobId == ingestionJobId
                && caseByEvent.ContainsKey(ocelEvent.EventId))
            .OrderByEventOrder()
            .Take(maxEvents)
            .ToList();

        // Traces appear in order of each case's first event. The activity list is added to the
        // trace and then filled in place, so later events still land in it.
        List<EventTrace> traces = [];
        Dictionary<string, List<ActivityEvent>> activitiesByCase = new(StringComparer.Ordinal);
        foreach (OcelEvent ocelEvent in jobEvents)
        {
            string caseId = caseByEvent[ocelEvent.EventId];
            if (!activitiesByCase.TryGetValue(caseId, out List<ActivityEvent>? activities))
            {
                activities = [];
                activitiesByCase[caseId] = activities;
                traces.Add(new EventTrace(caseId, activities));
            }

            TimeSpan? duration;
            // An EndTimestamp takes precedence. If it lies before the start, the duration is null
            // rather than falling back to DurationSeconds. A start of 10:00 with an end of 10:05
            // gives five minutes.
            if (ocelEvent.EndTimestamp is { } endTimestamp)
            {
                duration = endTimestamp >= ocelEvent.Timestamp
                    ? endTimestamp - ocelEvent.Timestamp
                    : (TimeSpan?)null;
            }
            else
            {
                // With no end timestamp, DurationSeconds is used when present: 90 becomes one
                // minute thirty.
                duration = ocelEvent.DurationSeconds is { } seconds
                    ? TimeSpan.FromSeconds(seconds)
                    : (TimeSpan?)null;
            }

            activities.Add(new ActivityEvent(
                ocelEvent.Activity,
                ocelEvent.Timestamp,
                ocelEvent.EndTimestamp,
                duration,
                ocelEvent.Metadata));
        }

        return Task.FromResult<IReadOnlyList<EventTrace>>(traces);
    }

    /// <inheritdoc />
    public Task<IngestionQuality> GetIngestionQualityAsync(
        Guid businessProcessId,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        // The same event-to-case mapping as in GetTracesByIngestionJobAsync, so both methods agree
        // on which events count.
        Dictionary<Guid, string> caseByEvent = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId && link.ObjectType == "Case")
            .GroupBy(link => link.EventId)
            .ToDictionary(group => group.Key, group => group.First().ObjectId);

        // One row per job event that has a Case link.
        List<(string CaseId, string Activity, DateTime Timestamp)> rows = _events
            .Where(ocelEvent =>
                ocelEvent.BusinessProcessId == businessProcessId
                && ocelEvent.IngestionJobId == ingestionJobId
                && caseByEvent.ContainsKey(ocelEvent.EventId))
            .Select(ocelEvent => (caseByEvent[ocelEvent.EventId], ocelEvent.Activity, ocelEvent.Timestamp))
            .ToList();

        // Groups rows equal on case, activity and timestamp, and keeps only groups with two or
        // more rows, ordered by timestamp and then by case id.
        List<IGrouping<(string CaseId, string Activity, DateTime Timestamp), (string CaseId, string Activity, DateTime Timestamp)>> duplicateGroups = rows
            .GroupBy(row => row)
            .Where(group => group.Count() > 1)
            .OrderBy(group => group.Key.Timestamp)
            .ThenBy(group => group.Key.CaseId, StringComparer.Ordinal)
            .ToList();

        // Counts extra copies only: one group of 2 and one of 3 give 1 + 2 = 3.
        int duplicateCount = duplicateGroups.Sum(group => group.Count() - 1);
        // At most 20 samples. The timestamp is marked as UTC without any conversion.
        List<DuplicateEventSample> samples = duplicateGroups
            .Take(20)
            .Select(group => new DuplicateEventSample(group.Key.CaseId, group.Key.Activity, DateTime.SpecifyKind(group.Key.Timestamp, DateTimeKind.Utc)))
            .ToList();

        // The totals are the row count, distinct case ids and distinct activities, all counted
        // over the rows built above.
        return Task.FromResult(new IngestionQuality(
            rows.Count,
            rows.Select(row => row.CaseId).Distinct().Count(),
            rows.Select(row => row.Activity).Distinct().Count(),
            duplicateCount,
            samples));
    }

    /// <inheritdoc />
    public Task DeleteObjectTypeAsync(
        Guid businessProcessId,
        string objectType,
        CancellationToken cancellationToken = default)
    {
        // Objects of this type in this process are removed; the keys are listed before any
        // removal.
        foreach (var key in _objects.Keys
                     .Where(key => key.BusinessProcessId == businessProcessId
                                   && _objects.TryGetValue(key, out OcelObject? existing)
                                   && existing.ObjectType == objectType)
                     .ToList())
        {
            _objects.TryRemove(key, out _);
        }

        // Links of the type go too, while the process's events and relations are left in place.
        Refill(_eventObjects, link =>
            link.BusinessProcessId != businessProcessId || link.ObjectType != objectType);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds a queue so that it holds only the items passing `keep`, in their original relative
    /// order.
    /// </summary>
    private static void Refill<T>(ConcurrentQueue<T> queue, Func<T, bool> keep)
    {
        // Takes the kept items before draining, since draining first would leave nothing to
        // filter.
        List<T> retained = queue.Where(keep).ToList();
        // Empties the queue completely.
        while (queue.TryDequeue(out _))
        {
        }

        // Puts the kept items back in their original order.
        foreach (T item in retained)
            queue.Enqueue(item);
    }

    /// <inheritdoc />
    public Task InsertObjectRelationsAsync(
        IReadOnlyList<OcelObjectRelation> relations,
        CancellationToken cancellationToken = default)
    {
        // Appends relations with no deduplication, so HasCanonicalMatchesAsync and the interaction
        // counts see every copy.
        foreach (OcelObjectRelation relation in relations)
            _relations.Enqueue(relation);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelObjectRelation>> GetObjectRelationsAsync(
        Guid businessProcessId,
        string sourceId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OcelObjectRelation>>(_relations
            .Where(relation => relation.BusinessProcessId == businessProcessId && relation.SourceId == sourceId)
            .ToList());

    /// <inheritdoc />
    public Task<bool> HasCanonicalMatchesAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_relations.Any(relation =>
            relation.BusinessProcessId == businessProcessId
            && string.Equals(relation.RelationType, "canonical_match", StringComparison.Ordinal)));

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(
        Guid businessProcessId,
        int limit,
        CancellationToken cancellationToken = default) =>
        GetAllEventsAsync(businessProcessId, limit, sourceSystems: null, cancellationToken);

    /// <summary>Reads a bounded OCEL event sample with optional source-system filter.</summary>
    public Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(
        Guid businessProcessId,
        int limit,
        IReadOnlyCollection<string>? sourceSystems,
        CancellationToken cancellationToken)
    {
        // As in the windowed GetEventsAsync but without a time bound: the source filter, ordering
        // and limit work the same way.
        HashSet<string>? sourceSet = sourceSystems is { Count: > 0 }
            ? new HashSet<string>(sourceSystems, StringComparer.Ordinal)
            : null;

        return Task.FromResult<IReadOnlyList<OcelEvent>>(_events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId
                                && (sourceSet is null || sourceSet.Contains(ocelEvent.SourceSystem)))
            .OrderByEventOrder()
            .Take(limit)
            .ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(
        Guid businessProcessId,
        int limit,
        CancellationToken cancellationToken = default) =>
        GetAllEventObjectsAsync(businessProcessId, limit, sourceSystems: null, cancellationToken);

    /// <summary>Reads bounded event-object links whose parent event matches the source-system facet.</summary>
    public Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(
        Guid businessProcessId,
        int limit,
        IReadOnlyCollection<string>? sourceSystems,
        CancellationToken cancellationToken)
    {
        // With no source filter, every link of the process is ordered by OrderByLinkOrder and
        // limited.
        if (sourceSystems is not { Count: > 0 })
        {
            return Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
                .Where(link => link.BusinessProcessId == businessProcessId)
                .OrderByLinkOrder()
                .Take(limit)
                .ToList());
        }

        // Links qualify through their event's source system. A link whose event is not stored
        // never matches once a source filter is given.
        HashSet<string> sourceSet = new(sourceSystems, StringComparer.Ordinal);
        HashSet<Guid> matchingEventIds = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId
                                && sourceSet.Contains(ocelEvent.SourceSystem))
            .Select(ocelEvent => ocelEvent.EventId)
            .ToHashSet();

        // The limit applies after ordering, to the links whose event came from one of the
        // requested sources.
        return Task.FromResult<IReadOnlyList<OcelEventObject>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId
                           && matchingEventIds.Contains(link.EventId))
            .OrderByLinkOrder()
            .Take(limit)
            .ToList());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelObjectRelation>> GetAllObjectRelationsAsync(
        Guid businessProcessId,
        int limit,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<OcelObjectRelation>>(_relations
            .Where(relation => relation.BusinessProcessId == businessProcessId)
            .Take(limit)
            .ToList());

    /// <inheritdoc />
    public Task<IReadOnlyDictionary<string, int>> GetObjectCountsByTypeAsync(
        Guid businessProcessId,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyDictionary<string, int>>(_eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId)
            .GroupBy(link => link.ObjectType)
            .ToDictionary(
                group => group.Key,
                group => group.Select(link => link.ObjectId).Distinct().Count()));

    /// <inheritdoc />
    public async IAsyncEnumerable<ReplayTransition> StreamReplayTransitionsAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxTokens,
        string caseObjectType,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Maps each event to all its case ids of the given type, so an event linked to two cases
        // joins both traces.
        Dictionary<Guid, List<string>> casesByEvent = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId &&
                           string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal))
            .ToLookup(link => link.EventId, link => link.ObjectId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Half-open window in event order. Adding to the traces in this order keeps each trace
        // ordered.
        List<OcelEvent> orderedEvents = _events
            .Where(ocelEvent =>
                ocelEvent.BusinessProcessId == businessProcessId &&
                ocelEvent.Timestamp >= fromUtc &&
                ocelEvent.Timestamp < toUtc)
            .OrderByEventOrder()
            .ToList();

        // One event list per case id, compared ordinally.
        Dictionary<string, List<OcelEvent>> tracesByCase = new(StringComparer.Ordinal);
        foreach (OcelEvent ocelEvent in orderedEvents)
        {
            // Cancellation is checked once per event while the traces are built.
            cancellationToken.ThrowIfCancellationRequested();

            // Events with no link of the case type are left out of all traces.
            if (!casesByEvent.TryGetValue(ocelEvent.EventId, out List<string>? caseIds))
                continue;

            // An event linked to several cases is added to each of their traces.
            foreach (string caseId in caseIds)
            {
                if (!tracesByCase.TryGetValue(caseId, out List<OcelEvent>? trace))
                {
                    trace = [];
                    tracesByCase[caseId] = trace;
                }

                trace.Add(ocelEvent);
            }
        }

        List<ReplayTransition> transitions = [];
        foreach ((string caseId, List<OcelEvent> trace) in tracesByCase)
        {
            // Each consecutive pair in a trace gives one transition, so n events give n - 1 and a
            // single-event trace gives none. A@10:00, B@10:02 and C@10:05 give A to B at 10:02
            // with 120000 ms, and B to C at 10:05 with 180000 ms.
            for (int index = 1; index < trace.Count; index++)
            {
                // Every transition has weight 1 and carries the later event's timestamp. A
                // negative gap is clamped to a duration of 0.
                transitions.Add(new ReplayTransition(
                    trace[index - 1].Activity,
                    trace[index].Activity,
                    trace[index].Timestamp,
                    Weight: 1,
                    DurationMs: Math.Max(
                        0,
                        (trace[index].Timestamp - trace[index - 1].Timestamp).TotalMilliseconds),
                    CaseId: caseId));
            }
        }

        // Merges all cases into one timeline by timestamp. List.Sort is not stable, so transitions
        // with equal timestamps may come out in any order.
        transitions.Sort(static (left, right) => left.TimestampUtc.CompareTo(right.TimestampUtc));

        // maxTokens caps how many transitions are yielded; zero or a negative value yields none.
        int emitted = 0;
        foreach (ReplayTransition transition in transitions)
        {
            if (emitted >= maxTokens)
                break;

            cancellationToken.ThrowIfCancellationRequested();
            yield return transition;
            emitted++;
        }

        // All the work above is synchronous; this completed await is the only await in the async
        // iterator.
        await Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelCaseStep>> GetCaseTraceAsync(
        Guid businessProcessId,
        string caseObjectType,
        string caseId,
        CancellationToken cancellationToken = default)
    {
        // Ids of the events linked to this one case, matched ordinally on both type and id.
        HashSet<Guid> eventIds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId
                           && string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal)
                           && string.Equals(link.ObjectId, caseId, StringComparison.Ordinal))
            .Select(link => link.EventId)
            .ToHashSet();

        // Returns every step of the case in event order, with no limit.
        return Task.FromResult<IReadOnlyList<OcelCaseStep>>(
            [.._events
                .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId
                                    && eventIds.Contains(ocelEvent.EventId))
                .OrderByEventOrder()
                .Select(ocelEvent => new OcelCaseStep(ocelEvent.Activity, ocelEvent.Timestamp))]);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelCaseBounds>> GetCaseBoundsAsync(
        Guid businessProcessId,
        string caseObjectType,
        DateTime from,
        DateTime to,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // One timestamp per event id. If an id is stored twice, the first copy in queue order is
        // used.
        Dictionary<Guid, DateTime> timestampByEvent = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId)
            .GroupBy(ocelEvent => ocelEvent.EventId)
            .ToDictionary(group => group.Key, group => group.First().Timestamp);

        // Cases are grouped in order of first appearance. A case is kept when its span overlaps
        // the window, bounds included: with a window from 8 to 12, a case spanning 5 to 9 is kept
        // and one spanning 1 to 7 is not. The limit applies after this test.
        List<OcelCaseBounds> bounds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId &&
                           string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal))
            .GroupBy(link => link.ObjectId)
            .Select(group =>
            {
                // Links whose event is no longer stored are ignored when the span is built.
                List<DateTime> timestamps = group
                    .Where(link => timestampByEvent.ContainsKey(link.EventId))
                    .Select(link => timestampByEvent[link.EventId])
                    .ToList();
                // A case with no stored events has no span and is dropped by the null filter that
                // follows.
                if (timestamps.Count == 0)
                    return null;

                // The span runs from the earliest to the latest of the case's event timestamps.
                return new OcelCaseBounds(group.Key, timestamps.Min(), timestamps.Max());
            })
            .Where(item => item is not null)
            .Select(item => item!)
            .Where(item => item.MaxTimestamp >= from && item.MinTimestamp <= to)
            .Take(limit)
            .ToList();

        return Task.FromResult<IReadOnlyList<OcelCaseBounds>>(bounds);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEvent>> GetEventsByCaseIdsAsync(
        Guid businessProcessId,
        string caseObjectType,
        IReadOnlyCollection<string> caseIds,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Case ids are matched ordinally.
        HashSet<string> idSet = new(caseIds, StringComparer.Ordinal);
        HashSet<Guid> eventIds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId &&
                           string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal) &&
                           idSet.Contains(link.ObjectId))
            .Select(link => link.EventId)
            .ToHashSet();

        // The limit caps the combined events of all requested cases, not each case.
        List<OcelEvent> events = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId && eventIds.Contains(ocelEvent.EventId))
            .OrderByEventOrder()
            .Take(limit)
            .ToList();

        return Task.FromResult<IReadOnlyList<OcelEvent>>(events);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetCaseIdsMatchingAsync(
        Guid businessProcessId,
        string caseObjectType,
        EventAttributeFilterChain chain,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Only CaseFilters is read from the chain.
        IReadOnlyList<EventAttributeFilter> caseFilters = chain.CaseFilters;
        // With no case filters the result is empty, not every case.
        if (caseFilters.Count == 0)
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // Metadata of the first stored event for each id.
        Dictionary<Guid, Dictionary<string, string>> metadataByEvent = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId)
            .GroupBy(ocelEvent => ocelEvent.EventId)
            .ToDictionary(group => group.Key, group => group.First().Metadata);

        // With Or, a case passes if any filter matches any of its events. Otherwise each filter
        // needs a match, possibly on different events: region=EU on one event and priority=high on
        // another pass both filters together.
        bool caseMatches(IEnumerable<Guid> eventIds)
        {
            List<Dictionary<string, string>> metadatas = eventIds
                .Where(metadataByEvent.ContainsKey)
                .Select(eventId => metadataByEvent[eventId])
                .ToList();

            return chain.Combinator == AttributeFilterCombinator.Or
                ? caseFilters.Any(filter => metadatas.Any(filter.Matches))
                : caseFilters.All(filter => metadatas.Any(filter.Matches));
        }

        // Case ids come in order of first appearance among the links, and the limit is applied
        // after matching.
        List<string> caseIds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId &&
                           string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal))
            .GroupBy(link => link.ObjectId)
            .Where(group => caseMatches(group.Select(link => link.EventId)))
            .Select(group => group.Key)
            .Distinct(StringComparer.Ordinal)
            .Take(limit)
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(caseIds);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> SearchCaseIdsAsync(
        Guid businessProcessId,
        string caseObjectType,
        string query,
        int limit,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // Prefix match ignores case, while deduplication and sorting are ordinal, so "ab-1" and
        // "AB-1" are both returned. A negative offset is treated as 0.
        List<string> caseIds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId &&
                           string.Equals(link.ObjectType, caseObjectType, StringComparison.Ordinal) &&
                           link.ObjectId.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Select(link => link.ObjectId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(objectId => objectId, StringComparer.Ordinal)
            .Skip(Math.Max(0, offset))
            .Take(limit)
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(caseIds);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> SearchAttributeValuesAsync(
        Guid businessProcessId,
        string attributeKey,
        string query,
        int limit,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // Values of one metadata key that start with the query, ignoring case. Events lacking the
        // key or holding an empty value are skipped, and the rest are deduplicated and sorted
        // ordinally before paging.
        List<string> values = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId)
            .Select(ocelEvent => ocelEvent.Metadata.TryGetValue(attributeKey, out string? value) ? value : null)
            .Where(value => !string.IsNullOrEmpty(value) && value.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .Skip(Math.Max(0, offset))
            .Take(limit)
            .Select(value => value!)
            .ToList();

        return Task.FromResult<IReadOnlyList<string>>(values);
    }

    /// <inheritdoc />
    public Task<OcDfg> GetOcDfgAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<OcelEvent> events, IReadOnlyList<OcelEventObject> links) = SelectScope(scope);
        // The builder receives only the events and links SelectScope left.
        return Task.FromResult(OcDfgBuilder.Build(events, links, null));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ObjectTypeSummary>> GetObjectTypeSummariesAsync(
        OcelAggregateScope scope,
        CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<OcelEvent> events, IReadOnlyList<OcelEventObject> links) = SelectScope(scope);
        // Source system per event id, from the first copy of each id.
        Dictionary<Guid, string> sourceByEvent = events.GroupBy(ocelEvent => ocelEvent.EventId).ToDictionary(group => group.Key, group => group.First().SourceSystem);

        // For each type: distinct object ids, total links, and distinct objects per source. An
        // object linked to events from two sources counts once in ObjectCount but once in each
        // source's count. The event lookup cannot miss, since SelectScope keeps only links whose
        // event survived.
        IReadOnlyList<ObjectTypeSummary> summaries = links
            .GroupBy(link => link.ObjectType)
            .Select(group => new ObjectTypeSummary(
                group.Key,
                ObjectCount: group.Select(link => link.ObjectId).Distinct(StringComparer.Ordinal).Count(),
                LinkCount: group.Count(),
                ObjectCountBySource: group
                    .GroupBy(link => sourceByEvent[link.EventId])
                    .ToDictionary(
                        bySource => bySource.Key,
                        bySource => bySource.Select(link => link.ObjectId).Distinct(StringComparer.Ordinal).Count(),
                        StringComparer.Ordinal)))
            .OrderBy(summary => summary.ObjectType, StringComparer.Ordinal)
            .ToList();

        return Task.FromResult(summaries);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ObjectLifecycleModel>> GetObjectLifecyclesAsync(
        OcelAggregateScope scope,
        IReadOnlyDictionary<string, string> stateAttributeByType,
        CancellationToken cancellationToken = default)
    {
        (IReadOnlyList<OcelEvent> events, IReadOnlyList<OcelEventObject> links) = SelectScope(scope);
        // The builder receives only the events and links SelectScope left, along with the state
        // attribute chosen for each object type.
        return Task.FromResult(ObjectLifecycleBuilder.Build(events, links, stateAttributeByType));
    }

    /// <inheritdoc />
    public Task<ObjectTypeInteractions> GetObjectInteractionsAsync(
        OcelAggregateScope scope,
        CancellationToken cancellationToken = default)
    {
        (_, IReadOnlyList<OcelEventObject> links) = SelectScope(scope);

        // Collaboration counts come from stored relations of the process only, ignoring the
        // scope's source, type and time filters, and counting each direction separately.
        IEnumerable<ObjectTypePairCount> collaboration = _relations
            .Where(relation => relation.BusinessProcessId == scope.BusinessProcessId)
            .GroupBy(relation => (relation.SourceType, relation.TargetType))
            .Select(group => new ObjectTypePairCount(group.Key.SourceType, group.Key.TargetType, group.LongCount()));

        // Co-occurrence counts per pair of object types that share an event.
        Dictionary<(string Source, string Target), long> eventContextByPair = new();
        foreach (IGrouping<Guid, OcelEventObject> byEvent in links.GroupBy(link => link.EventId))
        {
            // Distinct types on one event, sorted so that each pair is always keyed the same way
            // round.
            List<string> types = byEvent.Select(link => link.ObjectType).Distinct(StringComparer.Ordinal).OrderBy(type => type, StringComparer.Ordinal).ToList();
            // Each unordered pair of distinct types counts once per event. An event linking Order,
            // Order and Item adds 1 to (Item, Order) and nothing for Order with itself.
            for (int i = 0; i < types.Count; i++)
            {
                for (int j = i + 1; j < types.Count; j++)
                {
                    (string, string) key = (types[i], types[j]);
                    // GetValueOrDefault gives 0 for a pair not yet seen.
                    eventContextByPair[key] = eventContextByPair.GetValueOrDefault(key) + 1;
                }
            }
        }

        IEnumerable<ObjectTypePairCount> eventContext = eventContextByPair.Select(kvp => new ObjectTypePairCount(kvp.Key.Source, kvp.Key.Target, kvp.Value));
        return Task.FromResult(ObjectTypeInteractions.Ordered(collaboration, eventContext));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OcelEvent>> GetObjectHistoryAsync(
        Guid businessProcessId,
        string objectType,
        string objectId,
        CancellationToken cancellationToken = default)
    {
        // Ids of the events linked to this object, matched ordinally on type and id.
        HashSet<Guid> eventIds = _eventObjects
            .Where(link => link.BusinessProcessId == businessProcessId
                           && string.Equals(link.ObjectType, objectType, StringComparison.Ordinal)
                           && string.Equals(link.ObjectId, objectId, StringComparison.Ordinal))
            .Select(link => link.EventId)
            .ToHashSet();

        // Full history in event order, with no limit.
        IReadOnlyList<OcelEvent> history = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == businessProcessId && eventIds.Contains(ocelEvent.EventId))
            .OrderByEventOrder()
            .ToList();

        return Task.FromResult(history);
    }

    /// <inheritdoc />
    public Task<ObjectIdPage> GetObjectIdsAsync(
        Guid businessProcessId,
        string objectType,
        IReadOnlyCollection<string>? sourceSystems,
        int limit,
        CancellationToken cancellationToken = default)
    {
        (_, IReadOnlyList<OcelEventObject> links) = SelectScope(new OcelAggregateScope { BusinessProcessId = businessProcessId, SourceSystems = sourceSystems, ObjectTypes = [objectType] });
        // Fetches one id beyond the limit to detect truncation. With limit 100, getting 101 ids
        // sets truncated and returns the first 100.
        List<string> ids = links.Select(link => link.ObjectId).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).Take(limit + 1).ToList();
        bool truncated = ids.Count > limit;
        return Task.FromResult(new ObjectIdPage(truncated ? ids.Take(limit).ToList() : ids, truncated));
    }

    /// <summary>
    /// Selects the events and links an aggregate works on. Events are filtered by process and
    /// source, and links by process and type. The time window is then applied, and events and links
    /// are pruned so that each has a partner in the other list.
    /// </summary>
    private (IReadOnlyList<OcelEvent> Events, IReadOnlyList<OcelEventObject> Links) SelectScope(OcelAggregateScope scope)
    {
        // Runs the scope's own validation before any filtering.
        scope.Validate();
        // An empty source or type list means no filter on that dimension.
        HashSet<string>? sourceSet = scope.SourceSystems is { Count: > 0 }
            ? new HashSet<string>(scope.SourceSystems, StringComparer.Ordinal) : null;
        HashSet<string>? typeSet = scope.ObjectTypes is { Count: > 0 }
            ? new HashSet<string>(scope.ObjectTypes, StringComparer.Ordinal) : null;

        List<OcelEvent> events = _events
            .Where(ocelEvent => ocelEvent.BusinessProcessId == scope.BusinessProcessId
                                && (sourceSet is null || sourceSet.Contains(ocelEvent.SourceSystem)))
            .ToList();
        List<OcelEventObject> links = _eventObjects
            .Where(link => link.BusinessProcessId == scope.BusinessProcessId
                           && (typeSet is null || typeSet.Contains(link.ObjectType)))
            .ToList();
        // The time window applies only when both bounds are set; a scope with one bound is not
        // time-filtered here.
        if (scope.FromUtc is { } from && scope.ToUtc is { } to)
        {
            // EventWindow keeps events in the half-open window. Links to events outside it fall
            // away in the pruning below.
            if (scope.Mode == PeriodScopeMode.EventWindow)
            {
                events = events.Where(ocelEvent => ocelEvent.Timestamp >= from && ocelEvent.Timestamp < to).ToList();
            }
            else
            {
                // Keep based on the whole object's observed lifetime. Source filters affect displayed
                // events/links above, while identity-history predictors intentionally need full case/object history.
                Dictionary<Guid, DateTime> timestampByEvent = events.GroupBy(ocelEvent => ocelEvent.EventId).ToDictionary(group => group.Key, group => group.First().Timestamp);
                // Each object's span comes from the events left after the source filter.
                // PeriodScopeSelector decides from that span and the window whether the object is
                // kept.
                HashSet<(string Type, string Id)> selectedObjects = links
                    .Where(link => timestampByEvent.ContainsKey(link.EventId))
                    .GroupBy(link => (link.ObjectType, link.ObjectId))
                    .Where(group =>
                    {
                        // The event lookup cannot miss here, since links to unknown events were
                        // filtered out just above.
                        List<DateTime> timestamps = group.Select(link => timestampByEvent[link.EventId]).ToList();
                        return PeriodScopeSelector.Matches(timestamps.Min(), timestamps.Max(), from, to, scope.Mode);
                    })
                    .Select(group => group.Key)
                    .ToHashSet();
                // In this mode only links are narrowed. Events lose their place later only if no
                // kept link points at them.
                links = links.Where(link => selectedObjects.Contains((link.ObjectType, link.ObjectId))).ToList();
            }
        }
        // Keep only links attached to surviving events (type/event/link invariant).
        HashSet<Guid> eventIds = events.Select(ocelEvent => ocelEvent.EventId).ToHashSet();
        // In EventWindow mode this is where links to events outside the window drop out.
        links = links.Where(link => eventIds.Contains(link.EventId)).ToList();
        // Drop events that ended up with zero links after scoping (invariant: no unlinked events).
        HashSet<Guid> linkedEventIds = links.Select(link => link.EventId).ToHashSet();
        // Removes, for example, events whose only links were to types outside ObjectTypes.
        return (
            events.Where(ocelEvent => linkedEventIds.Contains(ocelEvent.EventId)).ToList(),
            links);
    }
}
