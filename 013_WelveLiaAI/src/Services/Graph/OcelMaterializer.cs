/*
 * Turns parsed event traces into OCEL rows for one business process and ingestion job: events,
 * event-to-object links, co-occurrence relations between objects, and finally objects built from
 * those links. BeginAsync loads the process's object type definitions once and parses their
 * extraction rules into a Session. Callers then pass chunks to WriteAsync and finish with
 * CompleteAsync, which also stamps the job's configuration fingerprint. MaterializeAsync is the
 * all-in-one path: it calls the store's delete for the job, opens a session and feeds it the
 * traces in chunks of at most WriteChunkEvents events.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Материализация OCEL 2.0 из распарсенных журналов.
/// <list type="bullet">
/// <item><description>Identity Resolution: object_id берётся из правил в
/// <c>ObjectTypeDefinition.IdExtractionJson</c>. Без паттерна id равен значению
/// атрибута (полный reference).</description></item>
/// <item><description>Запись идёт сессией <see cref="IOcelMaterializationSession"/>:
/// чанк за чанком, без монолитного буфера на весь журнал.</description></item>
/// <item><description>Провенанс. Каждая строка записывается с IngestionJobId.</description></item>
/// </list>
/// </summary>
public sealed class OcelMaterializer : IOcelMaterializer
{
    /// <summary>Бюджет regex-матча на одно значение — против катастрофического бэктрекинга на кривом паттерне.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Размер записного чанка по числу событий. Ограничивает буфер
    /// <c>MaterializeAsync</c>, чтобы журнал не собирался в памяти целиком.
    /// </summary>
    public const int WriteChunkEvents = 100_000;

    /// <summary>
    /// Shared with the nested Session, which reaches the context, the store and the logger through
    /// its owner reference.
    /// </summary>
    private readonly AiDbContext _dbContext;
    private readonly IOcelEventStore _ocelStore;
    private readonly ILogger<OcelMaterializer> _logger;

    public OcelMaterializer(AiDbContext dbContext, IOcelEventStore ocelStore, ILogger<OcelMaterializer> logger)
    {
        _dbContext = dbContext;
        _ocelStore = ocelStore;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<OcelMaterializationCounts> MaterializeAsync(
        Guid businessProcessId,
        IReadOnlyList<EventTrace> traces,
        string sourceSystem,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        // Counted up front so that empty input returns before any store call and the first buffer
        // is sized to the input: 30 events give a list of capacity 30 rather than 100,000.
        var totalEvents = traces.Sum(trace => trace.Events.Count);
        if (totalEvents == 0)
        {
            _logger.LogInformation(
                "OcelMaterializer: BP {BusinessProcessId} источник {SourceSystem} — событий нет, запись пропущена",
                businessProcessId, sourceSystem);
            // On this early return nothing is deleted for the job and no fingerprint is stamped.
            return new OcelMaterializationCounts(0, 0, 0, 0);
        }

        // Идемпотентность по задаче: повторная материализация не дублирует OCEL.
        await _ocelStore.DeleteByIngestionJobAsync(businessProcessId, ingestionJobId, cancellationToken);

        // Монолитный вызов — те же чанки сессии подряд.
        var session = await BeginAsync(businessProcessId, sourceSystem, ingestionJobId, cancellationToken);
        // The finally block disposes the session even when a write or the completion throws;
        // Session.DisposeAsync itself does nothing.
        try
        {
            var chunk = new List<EventLogRow>(Math.Min(totalEvents, WriteChunkEvents));
            foreach (var trace in traces)
            {
                foreach (var ev in trace.Events)
                {
                    chunk.Add(new EventLogRow(trace.CaseId, ev.ActivityName, ev.Timestamp, ev.EndTimestamp, ev.Attributes));
                    // Flushes whenever the buffer is full: 250,000 events go out as chunks of
                    // 100,000 and 100,000 inside the loops, then 50,000 after them.
                    if (chunk.Count >= WriteChunkEvents)
                    {
                        await session.WriteAsync(chunk, cancellationToken);
                        chunk = new List<EventLogRow>(WriteChunkEvents);
                    }
                }
            }

            if (chunk.Count > 0)
            {
                await session.WriteAsync(chunk, cancellationToken);
            }

            return await session.CompleteAsync(cancellationToken);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public async Task<IOcelMaterializationSession> BeginAsync(
        Guid businessProcessId,
        string sourceSystem,
        Guid ingestionJobId,
        CancellationToken cancellationToken = default)
    {
        // Правила извлечения — из объявлений типов объектов этого БП.
        var definitions = await _dbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == businessProcessId)
            .ToListAsync(cancellationToken);

        // Rules are parsed once per session here, so definition changes made after BeginAsync do
        // not affect this session's writes; the same definitions list also feeds the fingerprint
        // at completion.
        return new Session(this, businessProcessId, sourceSystem, ingestionJobId, definitions, ParseRules(definitions));
    }

    /// <summary>
    /// Сессия записи OCEL — чанковый путь без монолитного буфера.
    /// </summary>
    /// <remarks>
    /// Порядок записи чанка: связи событие-объект, связи co-occurrence, затем
    /// <see cref="IOcelEventStore.BulkInsertEventsAsync"/>. Объекты собираются из
    /// связей при завершении сессии.
    /// </remarks>
    private sealed class Session : IOcelMaterializationSession
    {
        private readonly OcelMaterializer _owner;
        private readonly Guid _businessProcessId;
        private readonly string _sourceSystem;
        private readonly Guid _ingestionJobId;
        private readonly List<ObjectTypeDefinition> _definitions;
        private readonly List<ExtractionRule> _rules;

        /// <summary>
        /// Event sequence number for the session, starting at 0 and running across chunks, so the
        /// second chunk's events continue the numbering where the first chunk stopped.
        /// </summary>
        private int _seq;
        /// <summary>
        /// Running totals of links and relations across all chunks, reported by CompleteAsync.
        /// </summary>
        private int _eventObjects;
        private int _relations;
        /// <summary>
        /// Set at the start of CompleteAsync; after that, WriteAsync and a second CompleteAsync
        /// both throw.
        /// </summary>
        private bool _completed;

        public Session(
            OcelMaterializer owner,
            Guid businessProcessId,
            string sourceSystem,
            Guid ingestionJobId,
            List<ObjectTypeDefinition> definitions,
            List<ExtractionRule> rules)
        {
            _owner = owner;
            _businessProcessId = businessProcessId;
            _sourceSystem = sourceSystem;
            _ingestionJobId = ingestionJobId;
            _definitions = definitions;
            _rules = rules;
        }

        /// <inheritdoc />
        public long EventsWritten { get; private set; }

        /// <inheritdoc />
        public async Task WriteAsync(
            IReadOnlyList<EventLogRow> rows,
            CancellationToken cancellationToken = default)
        {
            if (_completed)
            {
                throw new InvalidOperationException("Сессия материализации уже завершена");
            }

            if (rows.Count == 0)
            {
                return;
            }

            // Момент записи — один на весь чанк.
            var now = DateTime.UtcNow;

            var events = new List<OcelEvent>(rows.Count);
            // Sized for one rule object plus the Case link per row; more matching rules just grow
            // the list.
            var eventObjects = new List<OcelEventObject>(rows.Count * 2);
            // Left unsized because its length depends on how many objects each row attaches.
            var coOccurrences = new List<OcelObjectRelation>();

            // Reused for every row to hold the current event's objects, with room for every rule
            // plus Case.
            var attached = new List<(string Id, string Type)>(_rules.Count + 1);
            foreach (var row in rows)
            {
                // EventId генерируется в коде, чтобы связи ссылались на событие до его вставки.
                var eventId = Guid.NewGuid();

                // Объекты по правилам извлечения; пустые и несовпавшие значения пропускаются.
                attached.Clear();
                foreach (var rule in _rules)
                {
                    // A missing attribute, a null or empty value, or a row without attributes
                    // yields no object for this rule; the other rules and the Case link still
                    // apply.
                    if (row.Attributes is null || !row.Attributes.TryGetValue(rule.Attribute, out var rawValue) || string.IsNullOrEmpty(rawValue))
                    {
                        continue;
                    }

                    // Null here means the pattern did not match, timed out or was invalid, so the
                    // rule is skipped for this row only.
                    var extracted = ExtractObjectId(rawValue, rule.Pattern);
                    if (extracted is null)
                    {
                        continue;
                    }

                    eventObjects.Add(new OcelEventObject(
                        _businessProcessId,
                        eventId,
                        extracted,
                        rule.ObjectType,
                        rule.Qualifier ?? string.Empty,
                        Confidence: 1f,
                        SplitPct: 1f,
                        Tier: AttributionTier.HardKey,
                        _ingestionJobId));
                    attached.Add((extracted, rule.ObjectType));
                }

                // Case всегда становится объектом типа "Case".
                eventObjects.Add(new OcelEventObject(
                    _businessProcessId,
                    eventId,
                    row.CaseId,
                    "Case",
                    string.Empty,
                    Confidence: 1f,
                    SplitPct: 1f,
                    Tier: AttributionTier.HardKey,
                    _ingestionJobId));
                // Added after the rule objects, so Case is always the second object in each pair
                // it forms.
                attached.Add((row.CaseId, "Case"));

                // Co-occurrence — связи между всеми парами объектов события.
                for (var i = 0; i < attached.Count; i++)
                {
                    // Each unordered pair is visited once: two rule objects plus Case give 3
                    // objects and 3 relations, each stamped with the row's start time and no end.
                    for (var j = i + 1; j < attached.Count; j++)
                    {
                        coOccurrences.Add(new OcelObjectRelation(
                            _businessProcessId,
                            attached[i].Id,
                            attached[j].Id,
                            attached[i].Type,
                            attached[j].Type,
                            "co-occurrence",
                            row.Timestamp,
                            ValidTo: null,
                            _ingestionJobId));
                    }
                }

                // Duration is truncated to whole seconds, so 90.9 s becomes 90, or left null. A
                // row's Dictionary is handed over as is, so the event shares that instance; other
                // dictionary types are copied, and null becomes an empty dictionary.
                events.Add(new OcelEvent(
                    _businessProcessId,
                    eventId,
                    row.Timestamp,
                    row.Activity,
                    _sourceSystem,
                    AttributionTier.HardKey,
                    row.Duration is { } duration ? (long)duration.TotalSeconds : null,
                    row.Attributes is Dictionary<string, string> ownedAttributes
                        ? ownedAttributes
                        : row.Attributes is null
                            ? new Dictionary<string, string>()
                            : new Dictionary<string, string>(row.Attributes),
                    now,
                    _ingestionJobId,
                    _seq++,
                    row.EndTimestamp));
            }

            // Links go first, relations only when there are any, and events last; if any of these
            // calls throws, the counters below are not advanced for this chunk.
            await _owner._ocelStore.BulkInsertEventObjectsAsync(eventObjects, cancellationToken);
            if (coOccurrences.Count > 0)
            {
                await _owner._ocelStore.InsertObjectRelationsAsync(coOccurrences, cancellationToken);
            }

            await _owner._ocelStore.BulkInsertEventsAsync(events, cancellationToken);

            _eventObjects += eventObjects.Count;
            _relations += coOccurrences.Count;
            EventsWritten += events.Count;
        }

        /// <inheritdoc />
        public async Task<OcelMaterializationCounts> CompleteAsync(CancellationToken cancellationToken = default)
        {
            if (_completed)
            {
                throw new InvalidOperationException("Сессия материализации уже завершена");
            }

            // Marked before any await, so a completion that throws cannot be repeated on this
            // session. When no events were written, the object count is 0 and the store is not
            // called, but the fingerprint is still stamped.
            _completed = true;

            // Объекты собираются из связей событие-объект этой задачи.
            var objects = EventsWritten == 0
                ? 0
                : await _owner._ocelStore.UpsertObjectsFromLinksAsync(_businessProcessId, _ingestionJobId, cancellationToken);

            // Отпечаток конфигурации — после успешной материализации.
            await _owner.StampConfigFingerprintAsync(_ingestionJobId, _definitions, cancellationToken);

            // Logs the same four totals that are returned.
            _owner._logger.LogInformation(
                "OcelMaterializer: BP {BusinessProcessId} источник {SourceSystem} задача {JobId} — {EventCount} events, {E2OCount} E2O, {ObjectCount} objects, {O2OCount} O2O",
                _businessProcessId, _sourceSystem, _ingestionJobId, EventsWritten, _eventObjects, objects, _relations);

            return new OcelMaterializationCounts(
                (int)EventsWritten,
                _eventObjects,
                objects,
                _relations);
        }

        /// <inheritdoc />
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Одно правило извлечения object_id из атрибута: тип объекта, необязательный
    /// паттерн и роль (Qualifier).
    /// </summary>
    private sealed record ExtractionRule(
        string Attribute,
        string ObjectType,
        string? Pattern,
        string? Qualifier);

    /// <summary>
    /// Разбор правил извлечения. Битый JSON пропускается — пользовательская
    /// настройка не валит материализацию.
    /// </summary>
    private static List<ExtractionRule> ParseRules(IEnumerable<ObjectTypeDefinition> definitions)
    {
        var rules = new List<ExtractionRule>();
        foreach (var definition in definitions)
        {
            try
            {
                // Expects an object with a "rules" array whose items have a string "attribute" and
                // optional "objectType", "pattern" and "qualifier"; a root without "rules"
                // contributes nothing.
                using var document = JsonDocument.Parse(definition.IdExtractionJson);
                if (!document.RootElement.TryGetProperty("rules", out var array))
                {
                    continue;
                }

                // EnumerateArray throws InvalidOperationException when "rules" is not an array,
                // which drops this definition.
                foreach (var element in array.EnumerateArray())
                {
                    // GetProperty throws KeyNotFoundException when "attribute" is absent, and
                    // GetString throws InvalidOperationException for a value that is neither a
                    // string nor null. Both are caught below, dropping this definition's remaining
                    // rules while the rules already added from it stay.
                    var attribute = element.GetProperty("attribute").GetString();
                    // An empty or null attribute name skips only this item.
                    if (string.IsNullOrEmpty(attribute))
                    {
                        continue;
                    }

                    // A missing or null "objectType" falls back to the definition's TypeName.
                    rules.Add(new ExtractionRule(
                        attribute,
                        element.TryGetProperty("objectType", out var objectType)
                            ? objectType.GetString() ?? definition.TypeName
                            : definition.TypeName,
                        element.TryGetProperty("pattern", out var pattern) ? pattern.GetString() : null,
                        element.TryGetProperty("qualifier", out var qualifier) ? qualifier.GetString() : null));
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
            {
            }
        }

        // Rules keep definition order, then array order, which fixes the order of rule objects on
        // each event and so the direction of each co-occurrence pair.
        return rules;
    }

    /// <summary>
    /// Записывает в задачу загрузки отпечаток конфигурации типов объектов,
    /// если он изменился.
    /// </summary>
    private async Task StampConfigFingerprintAsync(
        Guid ingestionJobId,
        List<ObjectTypeDefinition> definitions,
        CancellationToken cancellationToken)
    {
        // A missing job is ignored, so completion still succeeds without a stamp.
        var job = await _dbContext.IngestionJobs
            .FirstOrDefaultAsync(candidate => candidate.Id == ingestionJobId, cancellationToken);
        if (job is null)
        {
            return;
        }

        var fingerprint = ObjectTypeConfigFingerprint.Compute(definitions);
        // Saves only when the fingerprint changed, so repeated runs with the same definitions
        // cause no write.
        if (job.OcelConfigFingerprint == fingerprint)
        {
            return;
        }

        job.OcelConfigFingerprint = fingerprint;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Извлечение object_id по паттерну: первая захватывающая группа, иначе
    /// всё совпадение. Несовпадение или таймаут дают null;
    /// без паттерна значение атрибута — сам id (полный reference).
    /// </summary>
    private static string? ExtractObjectId(string value, string? pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            // Without a pattern, the full attribute value becomes the id.
            return value;
        }

        try
        {
            // Each call is bounded by the 100 ms timeout. For example, "ORD-(\d+)" on "ORD-123"
            // yields "123" from group 1, while "ORD-\d+" yields the whole "ORD-123".
            var match = Regex.Match(value, pattern, RegexOptions.None, RegexTimeout);
            if (!match.Success)
            {
                return null;
            }

            return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            // An invalid pattern raises ArgumentException, so the rule produces no objects instead
            // of failing the chunk.
            return null;
        }
    }
}
