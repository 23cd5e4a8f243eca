using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Exceptions;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map.MapActivationHistory;

namespace WelveLia.Infrastructure.Stores;

public class EventStore : IEventStore
{

    public static readonly JsonSerializerOptions EventDataSerializerOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };
    private static readonly Dictionary<string, Type> _knownEventTypes = new Dictionary<string, Type>();
    private readonly IBranchMetadataStore _branchMetadataStore;
    private readonly IMapActivityHistoryService _mapActivityHistoryService;
    private readonly PSDatabaseContext _db;
    private readonly ILogger<EventStore> _logger;

    /// <summary>
    /// EventStore with the construction of IBranchMetadataStore
    /// </summary>
    /// <param name="db"></param>
    /// <param name="branchMetadataStore"></param>
    /// <param name="logger"></param>
    /// <param name="mapActivityHistoryService"></param>
    public EventStore(
        PSDatabaseContext db,
        IBranchMetadataStore branchMetadataStore,
        ILogger<EventStore> logger,
        IMapActivityHistoryService mapActivityHistoryService)
    {
        _db = db;
        _branchMetadataStore = branchMetadataStore;
        _logger = logger;
        RegisterKnownEventTypes(typeof(DomainEvent).Assembly);
        _mapActivityHistoryService = mapActivityHistoryService;
    }


    /// <summary>
    ///  ب. عملیات نوشتن (Append Operations) - منطق اصلی بازتاب
    ///  متد واحد و جدید AppendEventsAsync
    /// </summary>
    public async Task<IReadOnlyCollection<DomainEvent>> AppendEventsAsync(
        Guid aggregateId,//RootId
        Guid branchId,
        IEnumerable<DomainEvent> events,
        Guid operationId,
        long expectedVersion, // Optimistic Concurrency Control
        CancellationToken ct = default)
    {
        var sourceEvents = events as DomainEvent[] ?? events.ToArray();
        if (sourceEvents.Length == 0)
        {
            return Array.Empty<DomainEvent>();
        }

        // to send SignalR event after handle events
        var savedDomainEventsWithVersions = new List<DomainEvent>();

        // 1. مکانیزم قفل خوشبینانه:
        // همیشه نسخه نهایی را برای جلوگیری از تداخل با سایر عملیات، از DB (Max(sequence)، نه گسترش بازه ای+بسته) می خوانیم
        var currentEventVersion = await _db.Events.Where(e => e.AggregateId == aggregateId && e.BranchId == branchId)
            .MaxAsync(e => (long?)e.Version, ct) ?? 0;

        if (currentEventVersion != expectedVersion) // چون خطی هستیم همه ورژنها باید باشد قبلی را داشته باشد
        {
            _logger.LogWarning(
                "Concurrency conflict on Aggregate {AggregateId}, Branch {BranchId}: expected version {Expected}, actual {Actual}",
                aggregateId, branchId, expectedVersion, currentEventVersion);

            throw new AggregateConcurrencyException(aggregateId, expectedVersion, currentEventVersion);
        }

        // 2. پرسیدن و تخصیص امن: از هر جا لودری در غیر این صورت برنشود (کل دنباله از ستون Version آگکریگیت تا الان)

        var currentVersion = currentEventVersion;
        var eventEntities = new List<EventEntity>();
        foreach (var domainEvent in sourceEvents)
        {
            currentVersion++;

            var eventType = domainEvent.GetType();
            var eventTypeName = eventType.Name;

            // نسخه-مبنا with the incrementedVersion
            var incrementedVersion = domainEvent with { Version = currentVersion };

            if (!_knownEventTypes.ContainsKey(eventTypeName))
            {
                // This is a safeguard. ideally, all event types are registered at startup.
                _logger.LogWarning("Event type {EventType} not pre-registered. Attempting to use.", eventTypeName);
            }

            var entity = new EventEntity
            {
                EventId = incrementedVersion.EventId,
                AggregateId = aggregateId,
                BranchId = branchId,
                Version = incrementedVersion.Version,
                EventType = eventTypeName,
                EventData = JsonSerializer.Serialize(incrementedVersion, eventType, EventDataSerializerOptions), // Serialize the runtime type
                Timestamp = incrementedVersion.Timestamp,
                UserId = incrementedVersion.UserId,
                OperationId = operationId,
            };
            eventEntities.Add(entity);

            savedDomainEventsWithVersions.Add(incrementedVersion);
        }


        // Add all events to the database context
        await _db.Events.AddRangeAsync(eventEntities, ct);

        //اعمال در دیتابیس
        await _db.SaveChangesAsync(ct);

        foreach (var entity in eventEntities)
        {
            _db.Entry(entity).State = EntityState.Detached;
        }


        await _mapActivityHistoryService.NotifyNewMapActivityHistory(aggregateId, eventEntities, ct);

        _logger.LogInformation("Saved {Count} events to EventStore for Aggregate {A}, Branch {B}. New last version {V}",
            eventEntities.Count, aggregateId, branchId, currentVersion);

        return savedDomainEventsWithVersions.AsReadOnly();
    }

    /// <summary>
    /// B. عملیات خواندن رشته (Stream Read Operations)
    /// این متد فقط و فقط برای خواندن یک رشته خطی واحد استفاده می شود
    /// و از منطق پیچیده بازتاب 
    /// (شامل شاخه های فرزند و مرز نسخه‌های قبلی) پیروی نمی کند.
    /// استفاده از این متد باید محدود به موارد حرفه ای بازسازی/ممیزی
    /// باشد
    /// </summary>
    public async Task<IReadOnlyCollection<DomainEvent>> LoadSpecificStreamEventsAsync(
        Guid aggregateId,
        Guid branchId,
        long fromVersion = 0,
        long maxVersion = long.MaxValue,
        CancellationToken ct = default)
    {
        var eventEntities = await _db.Events.AsNoTracking()
                .Where(e => e.AggregateId == aggregateId &&
                            e.BranchId == branchId &&
                            e.Version > fromVersion &&
                            e.Version <= maxVersion)
                .OrderBy(e => e.Version)
                .ToListAsync(ct);

        _logger.LogDebug("Loaded {EventCount} specific stream events for Aggregate {AggregateId}, Branch {BranchId} between versions ({FromVersion}, {MaxVersion}]",
            eventEntities.Count, aggregateId, branchId, fromVersion, maxVersion);

        return eventEntities.Select(DeserializeEvent).ToList().AsReadOnly();
    }

    /// <summary>
    /// A. عملیات خواندن (Load Operation) - منطق اصلی بازتاب
    /// همچنین منطق را اصلاح می کند تا چندین رخداد برای یک نسخه در شاخه های مختلف وجود داشته باشد.
    /// 
    /// Load the last version of the aggregate with the event stream(except the incorrectly added versions) for the branchId
    /// </summary>
    /// <param name="aggregateId"></param>
    /// <param name="branchId"></param>
    /// <param name="maxVersion"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<IReadOnlyCollection<DomainEvent>> LoadEventsAsync(
            Guid aggregateId,
            Guid branchId,
            long maxVersion = long.MaxValue,
            CancellationToken ct = default)
    {
        var branchHistory = (await _branchMetadataStore.GetBranchHistoryAsync(branchId, ct)).ToList();
        if (!branchHistory.Any())
        {
            _logger.LogWarning("Branch history not found for Branch {BranchId}. Cannot load events.", branchId);
            return Array.Empty<DomainEvent>();
        }

        var allBranchIds = branchHistory.Select(b => b.Id).ToList();

        var allEventEntities = await _db.Events.AsNoTracking()
            .Where(e => e.AggregateId == aggregateId && allBranchIds.Contains(e.BranchId))
            .OrderBy(e => e.Version)
            .ToListAsync(ct);

        // Group events by BranchId
        var eventsByBranch = allEventEntities
            .GroupBy(e => e.BranchId)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Version).ToList());

        var reconstructedEvents = new List<DomainEvent>();

        // Apply events from root to current branch strictly respecting fork points
        for (int i = 0; i < branchHistory.Count; i++)
        {
            var branchInfo = branchHistory[i];
            var isLastBranch = i == branchHistory.Count - 1;

            long loadUpToVersion;
            if (isLastBranch)
            {
                loadUpToVersion = maxVersion;
            }
            else
            {
                var nextBranchInfo = branchHistory[i + 1];
                loadUpToVersion = nextBranchInfo.ForkedAtVersion;
            }

            if (eventsByBranch.TryGetValue(branchInfo.Id, out var branchEntities))
            {
                var eventsInBranch = branchEntities
                    .Where(e => e.Version > 0 && e.Version <= loadUpToVersion)
                    .Select(DeserializeEvent)
                    .Where(e => e != null) // Filter out null results if any
                    .ToList();

                if (eventsInBranch.Any()) // Check for any relevant events for this branch in history
                {
                    reconstructedEvents.AddRange(eventsInBranch);
                }
            }
        }

        _logger.LogInformation(
            "Loaded total {EventCount} events for Aggregate {AggregateId} following Branch {BranchId} history up to version {MaxVersion}",
            reconstructedEvents.Count, aggregateId, branchId, maxVersion);

        return reconstructedEvents.AsReadOnly();
    }

    // GetStreamVersionAsync: برای COMMIT
    /// <summary>
    /// the last number of current branch stream
    /// برای کامیت است
    /// </summary>
    /// <returns></returns>
    public async Task<long> GetStreamVersionAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default)
    {
        var lastVersion = await _db.Events.AsNoTracking()
                                        .Where(e => e.AggregateId == aggregateId && e.BranchId == branchId)
                                        .MaxAsync(e => (long?)e.Version, ct) ?? 0;
        _logger.LogDebug("GetStreamVersionAsync for Aggregate {AggregateId}, Branch {BranchId}: StreamVersion={StreamVersion}",
            aggregateId, branchId, lastVersion);
        return lastVersion;
    }


    // GetLastVersionAsync: برای استریم سازی API
    /// <summary>
    /// the last number of current branch history hierarchy
    /// 
    /// در واقع میگوید توسعه شاخه جاری از همین شماره با فرض آغاز از صفر 
    /// ادامه می یابد چون بازه را همان عدد سینک با نسخه قبلی تعیین می کند
    /// و از ابتدای روال تا آخرش شماره پشت سر هم میدهد ستون ورژن را
    /// </summary>
    /// <returns></returns>
    public async Task<long> GetLastVersionAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default)
    {
        var branchHistory = (await _branchMetadataStore.GetBranchHistoryAsync(branchId, ct)).ToList();
        if (!branchHistory.Any())
        {
            _logger.LogWarning(
                "Branch history not found for Branch {BranchId}. Returning version 0.", branchId);
            return 0;
        }
        var allBranchIds = branchHistory.Select(b => b.Id).ToList();

        long lastVersion = 0;
        for (int i = 0; i < branchHistory.Count; i++)
        {
            var currentBranchId = allBranchIds[i];
            var upToVersion = i == branchHistory.Count - 1 ? long.MaxValue : branchHistory[i + 1].ForkedAtVersion;
            var branchMax = await _db.Events.AsNoTracking()
                                        .Where(e => e.AggregateId == aggregateId && e.BranchId == currentBranchId && e.Version <= upToVersion)
                                        .MaxAsync(e => (long?)e.Version, ct) ?? 0;
            lastVersion = Math.Max(lastVersion, branchMax);
        }

        _logger.LogDebug(
            "GetLastVersionAsync for Aggregate {AggregateId}, Branch {BranchId}: LastVersion={LastVersion}",
            aggregateId, branchId, lastVersion);
        return lastVersion;
    }
    public static void RegisterKnownEventTypes(Assembly assembly)
    {
        var eventTypes = assembly.GetTypes()
            .Where(t => typeof(DomainEvent).IsAssignableFrom(t) && !t.IsAbstract);

        lock (_knownEventTypes)
        {
            foreach (var type in eventTypes)
            {
                if (!_knownEventTypes.ContainsKey(type.Name))
                {
                    _knownEventTypes.Add(type.Name, type);
                }
            }
        }
    }

    private DomainEvent DeserializeEvent(EventEntity entity)
    {
        if (!_knownEventTypes.TryGetValue(entity.EventType, out var eventType))
        {
            _logger.LogError("Unknown event type '{EventType}' encountered during deserialization for EventId {EventId}.", entity.EventType, entity.EventId);
            throw new InvalidOperationException($"Unknown event type '{entity.EventType}' encountered.");
        }

        try
        {
            var deserializedEvent = JsonSerializer.Deserialize(entity.EventData, eventType, EventDataSerializerOptions) as DomainEvent;

            if (deserializedEvent is not null)
            {
                // Populate base DomainEvent properties not necessarily in every child's JSON or need to be authoritative from DB
                deserializedEvent.EventId = entity.EventId;
                deserializedEvent.AggregateId = entity.AggregateId;
                deserializedEvent.BranchId = entity.BranchId;
                deserializedEvent.Version = entity.Version;
                deserializedEvent.Timestamp = entity.Timestamp;
                deserializedEvent.UserId = entity.UserId;
            }
            return deserializedEvent!;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "JSON Deserialization failed for EventId {EventId}, Type {EventType}.", entity.EventId, entity.EventType);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Generic Deserialization failed for EventId {EventId}, Type {EventType}.", entity.EventId, entity.EventType);
            throw;
        }
    }

}
