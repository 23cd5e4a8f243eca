/*
 * Storage contract for object-centric event data: events, event-to-object links, objects and
 * object relations. Most members are scoped by a business process id. Writes arrive in bulk, and
 * reads go by time window, case, lens, ingestion job or whole process. Deletes work at the level
 * of a job, an object type or an entire process. Most reads take an explicit limit, and
 * OcelReadLimits.MaxWindowEvents sets a ceiling of 5,000,000 events for such reads.
 */
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Graph;

public interface IOcelEventStore
{
    /// <summary>
    /// Identifies the storage engine that backs this implementation.
    /// </summary>
    string EngineName { get; }

    /// <summary>
    /// Creates the store's tables when they are missing, as a step separate from every data
    /// operation.
    /// </summary>
    Task EnsureTablesExistAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes events only; the links from events to objects go through a separate call,
    /// BulkInsertEventObjectsAsync.
    /// </summary>
    Task BulkInsertEventsAsync(IReadOnlyList<OcelEvent> events, CancellationToken cancellationToken = default);

    /// <summary>
    /// Existence check narrowed to one ingestion job inside a business process; HasEventsAsync is
    /// the process-wide variant.
    /// </summary>
    Task<bool> HasEventsForIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default);

    Task<bool> HasEventsAsync(Guid businessProcessId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads events between from and to, capped at limit rows. The overload that follows adds a
    /// sourceSystems filter and makes the cancellation token a required argument.
    /// </summary>
    Task<IReadOnlyList<OcelEvent>> GetEventsAsync(Guid businessProcessId, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OcelEvent>> GetEventsAsync(Guid businessProcessId, DateTime from, DateTime to, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken);

    /// <summary>
    /// Writes OcelEventObject rows, which tie an event to the objects it refers to.
    /// </summary>
    Task BulkInsertEventObjectsAsync(IReadOnlyList<OcelEventObject> links, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the links for a single event; GetEventObjectsByEventIdsAsync returns the same data
    /// for many event ids in one call.
    /// </summary>
    Task<IReadOnlyList<OcelEventObject>> GetEventObjectsAsync(Guid businessProcessId, Guid eventId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OcelEventObject>> GetEventObjectsByEventIdsAsync(Guid businessProcessId, IReadOnlyList<Guid> eventIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Works in the reverse direction: it returns the links of one object, which must be identified
    /// by both its object id and its object type.
    /// </summary>
    Task<IReadOnlyList<OcelEventObject>> GetObjectEventsAsync(Guid businessProcessId, string objectId, string objectType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the steps of one case, where a case is an object of type caseObjectType with the id
    /// caseId.
    /// </summary>
    Task<IReadOnlyList<OcelCaseStep>> GetCaseTraceAsync(Guid businessProcessId, string caseObjectType, string caseId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns bounds for cases of caseObjectType within the from–to window, capped at limit.
    /// </summary>
    Task<IReadOnlyList<OcelCaseBounds>> GetCaseBoundsAsync(Guid businessProcessId, string caseObjectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns events for a given set of case ids of caseObjectType, capped at limit.
    /// </summary>
    Task<IReadOnlyList<OcelEvent>> GetEventsByCaseIdsAsync(Guid businessProcessId, string caseObjectType, IReadOnlyCollection<string> caseIds, int limit, CancellationToken cancellationToken = default);

    /// <summary>Lens-filtered event_objects for the given object type within a date window,
    /// joined with their parent event. Capped at <paramref name="limit"/> total rows.</summary>
    Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByWindowAsync(Guid businessProcessId, string objectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default);

    /// <summary>Lens-filtered event_objects for the given case IDs of the given object type.</summary>
    Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByCaseIdsAsync(
        Guid businessProcessId, string objectType, IReadOnlyCollection<string> caseIds, CancellationToken cancellationToken = default);

    /// <summary>Loads lens-scoped events for discovery. Per-case window mode returns the
    /// full trace of each case that has any qualifying event in the window.</summary>
    Task<IReadOnlyList<WelveLia.Mining.Models.EventTrace>> GetLensTracesAsync(
        Guid businessProcessId, string objectType, DateTime from, DateTime to,
        WelveLia.Mining.Models.PeriodScopeMode mode, int maxEvents, bool includeAttributes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged query driven by an EventLogQuery object; it returns an EventLogPage instead of a flat
    /// list.
    /// </summary>
    Task<EventLogPage> QueryEventLogAsync(EventLogQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the EventLogSchema of one business process's event log.
    /// </summary>
    Task<EventLogSchema> GetEventLogSchemaAsync(Guid businessProcessId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the ids of cases of caseObjectType that pass the given EventAttributeFilterChain,
    /// capped at limit.
    /// </summary>
    Task<IReadOnlyList<string>> GetCaseIdsMatchingAsync(Guid businessProcessId, string caseObjectType, EventAttributeFilterChain chain, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Text search over case ids with limit and offset paging, where offset defaults to 0; the
    /// method below does the same for the values of one attribute key.
    /// </summary>
    Task<IReadOnlyList<string>> SearchCaseIdsAsync(Guid businessProcessId, string caseObjectType, string query, int limit, int offset = 0, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> SearchAttributeValuesAsync(Guid businessProcessId, string attributeKey, string query, int limit, int offset = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upsert semantics: an object that already exists may be sent again.
    /// </summary>
    Task UpsertObjectsAsync(IReadOnlyList<OcelObject> objects, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a single object by id within a business process; the nullable return covers an id
    /// that is not found.
    /// </summary>
    Task<OcelObject?> GetObjectAsync(Guid businessProcessId, string objectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only an employee row id and no business process id, so it is not scoped to one
    /// process.
    /// </summary>
    Task PurgeEmployeeObjectsAsync(string employeeRowId, CancellationToken cancellationToken = default);

    Task DeleteByBusinessProcessAsync(Guid businessProcessId, CancellationToken cancellationToken = default);

    Task DeleteByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Keeps the data of the listed ingestion jobs and deletes events that belong to any other job
    /// of the process.
    /// </summary>
    Task DeleteEventsNotInJobsAsync(Guid businessProcessId, IReadOnlyList<Guid> keepJobIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Derives objects from the event-object links of one ingestion job and returns a count as an
    /// int.
    /// </summary>
    Task<int> UpsertObjectsFromLinksAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one ingestion job's data as EventTrace items, capped at maxEvents.
    /// </summary>
    Task<IReadOnlyList<WelveLia.Mining.Models.EventTrace>> GetTracesByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, int maxEvents, CancellationToken cancellationToken = default);

    Task<IngestionQuality> GetIngestionQualityAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default);

    Task DeleteObjectTypeAsync(Guid businessProcessId, string objectType, CancellationToken cancellationToken = default);

    Task InsertObjectRelationsAsync(IReadOnlyList<OcelObjectRelation> relations, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads relations by the id of their source object.
    /// </summary>
    Task<IReadOnlyList<OcelObjectRelation>> GetObjectRelationsAsync(Guid businessProcessId, string sourceId, CancellationToken cancellationToken = default);

    Task<bool> HasCanonicalMatchesAsync(Guid businessProcessId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads events without a time window, capped only by limit. The overloads that take
    /// sourceSystems make the cancellation token a required argument.
    /// </summary>
    Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken);

    Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken);

    Task<IReadOnlyList<OcelObjectRelation>> GetAllObjectRelationsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns counts keyed by object type.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> GetObjectCountsByTypeAsync(Guid businessProcessId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams ReplayTransition items as an IAsyncEnumerable rather than building a list. The
    /// stream is bounded by fromUtc/toUtc and maxTokens, for cases of caseObjectType.
    /// </summary>
    IAsyncEnumerable<ReplayTransition> StreamReplayTransitionsAsync(Guid businessProcessId, DateTime fromUtc, DateTime toUtc, int maxTokens, string caseObjectType, CancellationToken cancellationToken = default);
}
