/*
 * Serves as the event store and OCPM aggregate reader when no ClickHouse connection string is set.
 * EngineName reports "none", and every other member throws the OcelStoreUnavailableException built
 * by NotConfigured. Each method is expression-bodied and not async, so the exception is raised at
 * the moment of the call, before any Task or enumerable reaches the caller. A try block must
 * therefore wrap the call itself, not only the await. The class holds no fields, so every instance
 * behaves the same.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Ocpm;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Graph;

/// <summary>Вариант <see cref="IOcelEventStore"/> по умолчанию, если не задана строка подключения ClickHouse.</summary>
/// <remarks>
/// Реализует и <see cref="IOcpmAggregateReader"/>: каждый его метод падает тем же
/// <see cref="OcelStoreUnavailableException"/>, что и store-методы — без расщепления
/// исключения по точке входа.
/// </remarks>
public sealed class UnconfiguredOcelEventStore : IOcelEventStore, IOcpmAggregateReader
{
    /// <summary>
    /// This is the only member that does not throw, so callers can read the engine name to detect
    /// this store without triggering the exception.
    /// </summary>
    public string EngineName => "none";

    /// <summary>
    /// A new exception is created for each call rather than shared, so separate throws never reuse
    /// one exception object. The message names the TaskMiningSettings:ClickhouseConnection setting
    /// that has to be provided.
    /// </summary>
    private static OcelStoreUnavailableException NotConfigured() =>
        new("Хранилище событий не настроено: не задана TaskMiningSettings:ClickhouseConnection", null);

    /// <summary>
    /// Even table creation throws, so nothing can be prepared for later writes.
    /// </summary>
    public Task EnsureTablesExistAsync(CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Writes are rejected rather than dropped: events are neither stored nor buffered.
    /// </summary>
    public Task BulkInsertEventsAsync(IReadOnlyList<OcelEvent> events, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Existence checks throw instead of answering false, so a caller cannot mistake a missing
    /// store for a business process that simply has no events yet.
    /// </summary>
    public Task<bool> HasEventsForIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<bool> HasEventsAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Both GetEventsAsync overloads throw whatever the window or limit, including a zero limit or
    /// an empty sourceSystems set; no argument is inspected.
    /// </summary>
    public Task<IReadOnlyList<OcelEvent>> GetEventsAsync(Guid businessProcessId, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEvent>> GetEventsAsync(Guid businessProcessId, DateTime from, DateTime to, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken) =>
        throw NotConfigured();

    public Task BulkInsertEventObjectsAsync(IReadOnlyList<OcelEventObject> links, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetEventObjectsAsync(Guid businessProcessId, Guid eventId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// The lookup throws even for an empty eventIds list, so an empty input does not yield an empty
    /// result here.
    /// </summary>
    public Task<IReadOnlyList<OcelEventObject>> GetEventObjectsByEventIdsAsync(Guid businessProcessId, IReadOnlyList<Guid> eventIds, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetObjectEventsAsync(Guid businessProcessId, string objectId, string objectType, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelCaseStep>> GetCaseTraceAsync(Guid businessProcessId, string caseObjectType, string caseId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelCaseBounds>> GetCaseBoundsAsync(Guid businessProcessId, string caseObjectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEvent>> GetEventsByCaseIdsAsync(Guid businessProcessId, string caseObjectType, IReadOnlyCollection<string> caseIds, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByWindowAsync(Guid businessProcessId, string objectType, DateTime from, DateTime to, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetLensEventObjectsByCaseIdsAsync(Guid businessProcessId, string objectType, IReadOnlyCollection<string> caseIds, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Lens traces throw before mode, maxEvents or includeAttributes are looked at.
    /// </summary>
    public Task<IReadOnlyList<EventTrace>> GetLensTracesAsync(Guid businessProcessId, string objectType, DateTime from, DateTime to, PeriodScopeMode mode, int maxEvents, bool includeAttributes, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Event log pages and schema reads throw too, so no empty page or empty schema is ever
    /// returned.
    /// </summary>
    public Task<EventLogPage> QueryEventLogAsync(EventLogQuery query, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<EventLogSchema> GetEventLogSchemaAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<string>> GetCaseIdsMatchingAsync(Guid businessProcessId, string caseObjectType, EventAttributeFilterChain chain, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Both search methods throw for any query, limit and offset, including the default offset of
    /// 0.
    /// </summary>
    public Task<IReadOnlyList<string>> SearchCaseIdsAsync(Guid businessProcessId, string caseObjectType, string query, int limit, int offset = 0, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<string>> SearchAttributeValuesAsync(Guid businessProcessId, string attributeKey, string query, int limit, int offset = 0, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task UpsertObjectsAsync(IReadOnlyList<OcelObject> objects, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<OcelObject> GetObjectAsync(Guid businessProcessId, string objectId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Purging an employee's objects throws, so the purge can never appear to have finished while
    /// nothing was removed.
    /// </summary>
    public Task PurgeEmployeeObjectsAsync(string employeeRowId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    // ─── Ingestion rollback ───

    public Task DeleteByBusinessProcessAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Rollback deletes throw as well, so a rollback run against this store ends with the exception
    /// rather than a completed Task.
    /// </summary>
    public Task DeleteByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// This throws even when keepJobIds is empty.
    /// </summary>
    public Task DeleteEventsNotInJobsAsync(Guid businessProcessId, IReadOnlyList<Guid> keepJobIds, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Throws instead of returning a count, so an upsert of zero objects is never reported from
    /// here.
    /// </summary>
    public Task<int> UpsertObjectsFromLinksAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<EventTrace>> GetTracesByIngestionJobAsync(Guid businessProcessId, Guid ingestionJobId, int maxEvents, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IngestionQuality> GetIngestionQualityAsync(Guid businessProcessId, Guid ingestionJobId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    // ─── Object-Data graph query ───

    public Task DeleteObjectTypeAsync(Guid businessProcessId, string objectType, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Relation inserts, like every other write here, throw before the argument list is read.
    /// </summary>
    public Task InsertObjectRelationsAsync(IReadOnlyList<OcelObjectRelation> relations, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelObjectRelation>> GetObjectRelationsAsync(Guid businessProcessId, string sourceId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Throws instead of returning false, so the absence of canonical matches cannot be inferred
    /// from this store.
    /// </summary>
    public Task<bool> HasCanonicalMatchesAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// The overloads filtered by sourceSystems behave exactly like the unfiltered ones above.
    /// </summary>
    public Task<IReadOnlyList<OcelEvent>> GetAllEventsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEventObject>> GetAllEventObjectsAsync(Guid businessProcessId, int limit, IReadOnlyCollection<string> sourceSystems, CancellationToken cancellationToken) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelObjectRelation>> GetAllObjectRelationsAsync(Guid businessProcessId, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Throws instead of returning an empty dictionary, so a count of zero per type is never
    /// reported.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int>> GetObjectCountsByTypeAsync(Guid businessProcessId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// The method is not an async iterator, so the exception comes from the call to
    /// StreamReplayTransitionsAsync itself, not from the first step of an await foreach over its
    /// result.
    /// </summary>
    public IAsyncEnumerable<ReplayTransition> StreamReplayTransitionsAsync(Guid businessProcessId, DateTime fromUtc, DateTime toUtc, int maxTokens, string caseObjectType, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    // ─── IOcpmAggregateReader (fail loud, no silent fallback) ───

    public Task<OcDfg> GetOcDfgAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Summaries, lifecycles and interactions throw for any scope or state-attribute map; no empty
    /// model is built.
    /// </summary>
    public Task<IReadOnlyList<ObjectTypeSummary>> GetObjectTypeSummariesAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<ObjectLifecycleModel>> GetObjectLifecyclesAsync(OcelAggregateScope scope, IReadOnlyDictionary<string, string> stateAttributeByType, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<ObjectTypeInteractions> GetObjectInteractionsAsync(OcelAggregateScope scope, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    public Task<IReadOnlyList<OcelEvent>> GetObjectHistoryAsync(Guid businessProcessId, string objectType, string objectId, CancellationToken cancellationToken = default) =>
        throw NotConfigured();

    /// <summary>
    /// Object id paging throws regardless of limit or sourceSystems, so callers never receive an
    /// empty ObjectIdPage.
    /// </summary>
    public Task<ObjectIdPage> GetObjectIdsAsync(Guid businessProcessId, string objectType, IReadOnlyCollection<string> sourceSystems, int limit, CancellationToken cancellationToken = default) =>
        throw NotConfigured();
}
