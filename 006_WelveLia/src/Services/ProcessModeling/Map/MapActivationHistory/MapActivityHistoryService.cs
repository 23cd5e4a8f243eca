/*
 * Builds a map's activity history from its stored event rows. It keeps only events whose type is
 * in one of three name lists (create, update, delete) and turns each into an entry carrying the
 * branch's published version number, the user's display name and a typed summary of the JSON
 * payload. The two read methods share one database filter and one UTC day rule.
 * ConvertAndEnrichMapEvents is the single path from rows to entries, for both reads and the live
 * SignalR notification.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Stores;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using System.Text.Json;

namespace WelveLia.Services.ProcessModeling.Map.MapActivationHistory;

public partial class MapActivityHistoryService : IMapActivityHistoryService, IScopedService
{
    /// <summary>
    /// Both dependencies are set once in the constructor and only read afterwards, so all queries
    /// of one instance go through the same context.
    /// </summary>
    private PSDatabaseContext _dbContext;
    private SignalRService _signalRService;

    public MapActivityHistoryService(PSDatabaseContext dbContext, SignalRService signalRService)
    {
        _dbContext = dbContext;
        _signalRService = signalRService;
    }


    /// <summary>
    /// Counts history events per UTC calendar day in the query, then returns them keyed by DateOnly
    /// in a dictionary whose comparer reverses the normal order, so the newest day comes first.
    /// Days without events are absent rather than zero, and a map with no matching events gives an
    /// empty dictionary. Example: three events on one UTC day and one on the day before give two
    /// entries, the later day with 3 first, then the earlier day with 1.
    /// </summary>
    public async Task<SortedDictionary<DateOnly, int>> GetDailyChangeSummary(Guid mapId, CancellationToken cancellationToken = default)
    {
        // Grouping on the Year, Month and Day parts of the UTC timestamp lets the count run in the
        // database and folds all times within a day into one group. An evening event in a zone
        // behind UTC is therefore counted on the next UTC day.
        var summary = await GenerateFilteredEvents(mapId)
            .GroupBy(p => new
            {
                p.Timestamp.UtcDateTime.Year,
                p.Timestamp.UtcDateTime.Month,
                p.Timestamp.UtcDateTime.Day,
            })
            .Select(p => new
            {
                p.Key,
                NumberOfActivities = p.Count()
            })
            .ToArrayAsync(cancellationToken);
        // The anonymous key is unique per day, so ToDictionary meets no duplicate key, and the
        // comparer b.CompareTo(a) sorts the keys in descending order.
        return new(
            summary
            .ToDictionary(
                k => new DateOnly(k.Key.Year, k.Key.Month, k.Key.Day),
                v => v.NumberOfActivities),
            Comparer<DateOnly>.Create((a, b) => b.CompareTo(a)));
    }

    /// <summary>
    /// Returns one UTC day's entries, newest first. It uses the same filter and the same UTC day
    /// test as GetDailyChangeSummary, so for the same stored data the entry count here equals that
    /// day's count there. A day with no events still runs the enrichment step, with empty id lists,
    /// and yields an empty collection.
    /// </summary>
    public async Task<IReadOnlyCollection<MapActivityHistoryDto>> GetMapActivityHistoryByDay(Guid mapId, DateOnly forDate, CancellationToken cancellationToken = default)
    {
        // Ordering happens in the query, and the conversion below maps items in their input order,
        // so the newest-first order reaches the caller unchanged.
        var events = await GenerateFilteredEvents(mapId)
            .Where(p => p.Timestamp.UtcDateTime.Year == forDate.Year &&
                p.Timestamp.UtcDateTime.Month == forDate.Month &&
                p.Timestamp.UtcDateTime.Day == forDate.Day)
            .OrderByDescending(p => p.Timestamp)
            .Select(p => new EventToActivityDto(p.EventId, p.EventType, p.Timestamp, p.BranchId, p.UserId.ToString(), p.EventData))
            .ToArrayAsync(cancellationToken);
        return await ConvertAndEnrichMapEvents(events, cancellationToken);
    }

    /// <summary>The map's stored events of the types this history shows.</summary>
    private IQueryable<EventEntity> GenerateFilteredEvents(Guid mapId) =>
        _dbContext.Events.AsNoTracking().Where(p => p.AggregateId == mapId && ImplementedEventTypes.Contains(p.EventType));

    /// <summary>
    /// Turns events just stored for a map into history entries and hands them, with the map id, to
    /// the SignalR service. Other event types are dropped using the same list as the database
    /// filter, so pushed entries match those later read back by day.
    /// </summary>
    public async Task NotifyNewMapActivityHistory(
        Guid mapId,
        IReadOnlyCollection<EventEntity> events,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any query or push. A non-empty batch holding only other
        // event types passes this check and leads to an empty collection being sent.
        if (events.IsEmpty()) return;

        var mapEvents = events
            .Where(p => ImplementedEventTypes.Contains(p.EventType))
            .Select(p => new EventToActivityDto(p.EventId, p.EventType, p.Timestamp, p.BranchId, p.UserId.ToString(), p.EventData))
            .ToArray()
            .ToArray();

        // Enrichment is awaited before the push, so a failed lookup or an unmapped payload throws
        // here and no notification is sent.
        var mapActivities = await ConvertAndEnrichMapEvents(mapEvents, cancellationToken);
        await _signalRService.MapNewActivityHistoryAddedEvent(mapId, mapActivities, cancellationToken);
    }

    /// <summary>
    /// Enriches a batch with two lookups and then maps each event in memory, keeping the input
    /// order. The lookups fetch all branch and user ids of the batch at once, so a batch costs two
    /// queries whatever its size. An exception from DeserializeEventData fails the whole batch,
    /// because the final ToArray forces every element.
    /// </summary>
    private async Task<IReadOnlyCollection<MapActivityHistoryDto>> ConvertAndEnrichMapEvents(IReadOnlyCollection<EventToActivityDto> mapEvents, CancellationToken cancellationToken)
    {
        // Ids may repeat across events. Repeats only duplicate values inside the Contains filters,
        // and the results are keyed so each id appears once.
        var publishBranchIds = mapEvents.Select(p => p.BranchId).ToArray();
        var userIds = mapEvents.Select(p => p.UserId).ToArray();

        // Grouping by SourceBranchId before ToDictionaryAsync gives one key per branch, so several
        // published versions from the same source branch do not cause a duplicate-key error. The
        // version number kept is the one from the first row of each group.
        var publsihedVersions = await _dbContext.PublishedVersions
            .Where(p => publishBranchIds.Contains(p.SourceBranchId))
            .GroupBy(p => p.SourceBranchId)
            .ToDictionaryAsync(p => p.Key, p => p.First().PublishedVersionNumber, cancellationToken);

        // A null DisplayName becomes an empty string, so a found user without a name looks the
        // same in the result as a valid id with no user row.
        var users = await _dbContext.Users
            .Where(p => userIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName ?? string.Empty, cancellationToken);

        // Each entry gets the timestamp as a UTC DateTime, the user id as the original string, the
        // looked-up name and the parsed payload. The name lookup is keyed by the parsed Guid's
        // ToString output, which is the lowercase hyphenated form.
        var mapActivities = mapEvents
            .Select(p =>
            {
                // A branch with no published version (a draft) gets no version number. The user
                // reference is null only when UserId is not a Guid. A valid id with no matching user
                // row keeps the id and gets an empty display name.
                return new MapActivityHistoryDto(
                    p.EventId,
                    p.BranchId,
                    publsihedVersions.TryGetValue(p.BranchId, out var publishedVersionNumber) ? publishedVersionNumber : null,
                    p.Timestamp.UtcDateTime,
                    p.UserId,
                    Guid.TryParse(p.UserId, out var userId) ? (users.TryGetValue(userId.ToString(), out var userDisplayName) ? userDisplayName : string.Empty) : null,
                    DeserializeEventData(p.EventType, p.EventData));
            }).ToArray();
        return mapActivities;
    }

    /// <summary>
    /// Routes by list membership, checking the create list first, then update, then delete; each
    /// sub-switch then matches the exact name. Both callers filter with ImplementedEventTypes,
    /// which joins these three lists, so every type reaching here is in one of them. The default
    /// throw is reached only when a list and its switch arms disagree. Adding a history event type
    /// therefore needs both a list entry and an arm in the matching switch; otherwise that type
    /// throws NotImplementedException when read.
    /// </summary>
    private static MapActivityHistoryDomainEventInfoDto DeserializeEventData(string eventType, string eventData)
    {
        return eventType switch
        {
            _ when CreateEventTypes.Contains(eventType) => DeserializeCreateEventData(eventType, eventData),
            _ when UpdateEventTypes.Contains(eventType) => DeserializeUpdateEventData(eventType, eventData),
            _ when DeleteEventTypes.Contains(eventType) => DeserializeDeleteEventData(eventType, eventData),
            _ => throw new NotImplementedException($"Event type {eventType} is not implemented"),
        };
    }

    /// <summary>
    /// Each creation arm sets Created plus a subject, then copies the payload fields that matter
    /// for that subject through an object initializer; unset fields keep their defaults. Each
    /// copied field calls Deserialize again on the same JSON, so PropertyAddedToNode parses its
    /// payload seven times. NestedMapLinked stores its child map as LinkingMapId, and MapReferenced
    /// stores its source map as ReferencingMapId.
    /// </summary>
    private static MapActivityHistoryDomainEventInfoDto DeserializeCreateEventData(string eventType, string eventData)
    {
        return eventType switch
        {
            nameof(CalloutAddedToMap) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.Callout)
            {
                NodeId = Deserialize<CalloutAddedToMap>(eventData).NodeId,
                CalloutId = Deserialize<CalloutAddedToMap>(eventData).CalloutId
            },
            nameof(ConnectorAddedToMap) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.Connector)
            {
                ConnectorId = Deserialize<ConnectorAddedToMap>(eventData).ConnectorId
            },
            nameof(MarkerAddedToConnector) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.ConnectorMarker)
            {
                ConnectorId = Deserialize<MarkerAddedToConnector>(eventData).ConnectorId,
            },
            nameof(PropertyAddedToConnector) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.ConnectorProperty)
            {
                ConnectorId = Deserialize<PropertyAddedToConnector>(eventData).ConnectorId,
                PropertyTemplateId = Deserialize<PropertyAddedToConnector>(eventData).PropertyTemplateId,
                PropertyValue = Deserialize<PropertyAddedToConnector>(eventData).Value,
            },
            nameof(MapCreated) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.Map)
            {
                MapTitle = Deserialize<MapCreated>(eventData).Title,
                MapNotation = Deserialize<MapCreated>(eventData).Notation,
                MapLevel = Deserialize<MapCreated>(eventData).Level,
            },
            nameof(NestedMapLinked) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.MapLinking)
            {
                LinkingMapId = Deserialize<NestedMapLinked>(eventData).ChildMapId,
                NodeId = Deserialize<NestedMapLinked>(eventData).NodeId
            },
            nameof(MarkerAddedToNode) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.NodeMarker)
            {
                NodeId = Deserialize<MarkerAddedToNode>(eventData).NodeId,
                NodeMarker = Deserialize<MarkerAddedToNode>(eventData).Marker
            },
            nameof(NodeAddedToMap) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.Node)
            {
                NodeId = Deserialize<NodeAddedToMap>(eventData).NodeId,
                NodeType = Deserialize<NodeAddedToMap>(eventData).Type,
                NodeLabel = Deserialize<NodeAddedToMap>(eventData).Label
            },
            nameof(PropertyAddedToNode) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.NodeProperty)
            {
                NodeId = Deserialize<PropertyAddedToNode>(eventData).NodeId,
                PropertyTemplateId = Deserialize<PropertyAddedToNode>(eventData).PropertyTemplateId,
                PropertyValue = Deserialize<PropertyAddedToNode>(eventData).Value,
                PropertyAdditionalValue = Deserialize<PropertyAddedToNode>(eventData).AdditionalValue,
                PropertyCatalogRowValues = Deserialize<PropertyAddedToNode>(eventData).CatalogRowValues,
                PropertyOrgStructValues = Deserialize<PropertyAddedToNode>(eventData).OrgStructValues,
                PropertyFileEntities = Deserialize<PropertyAddedToNode>(eventData).FileEntities,
            },
            nameof(PropertyTemplateAttachedToCallout) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.CalloutProperty)
            {
                CalloutId = Deserialize<PropertyTemplateAttachedToCallout>(eventData).CalloutId,
                PropertyTemplateId = Deserialize<PropertyTemplateAttachedToCallout>(eventData).PropertyTemplateId,
            },
            nameof(MapReferenced) => new(MapActivityDomainEventAction.Created, MapActivityEventSubject.MapReferencing)
            {
                ReferencingMapId = Deserialize<MapReferenced>(eventData).SourceMapId,
                NodeId = Deserialize<MapReferenced>(eventData).NodeId
            },
            _ => throw new NotImplementedException($"Event type {eventType} is not implemented"),
        };
    }

    /// <summary>
    /// Update events map onto finer subjects than creation, such as placement, size, style, label,
    /// type or value, so one element can appear under several subjects. Placement, size, style and
    /// reconnect arms copy only the element id, while label, value, type and property arms also
    /// copy the new value. The two property arms set PropertyId, not PropertyTemplateId, and a
    /// connector property's new value goes to ConnectorPropertyValue instead of PropertyValue.
    /// </summary>
    private static MapActivityHistoryDomainEventInfoDto DeserializeUpdateEventData(string eventType, string eventData)
    {
        return eventType switch
        {
            nameof(CalloutMovedOnMap) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.CalloutPlacement)
            {
                CalloutId = Deserialize<CalloutMovedOnMap>(eventData).CalloutId
            },
            nameof(CalloutSizeUpdatedOnMap) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.CalloutSize)
            {
                CalloutId = Deserialize<CalloutSizeUpdatedOnMap>(eventData).CalloutId
            },
            nameof(CalloutStyleUpdatedOnMap) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.CalloutStyle)
            {
                CalloutId = Deserialize<CalloutStyleUpdatedOnMap>(eventData).CalloutId
            },
            nameof(CalloutValueUpdatedOnMap) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.CalloutValue)
            {
                CalloutId = Deserialize<CalloutValueUpdatedOnMap>(eventData).CalloutId,
                CalloutValue = Deserialize<CalloutValueUpdatedOnMap>(eventData).NewValue
            },
            nameof(ConnectorHandlesAndWaypointsUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorPlacement)         
            {
                ConnectorId = Deserialize<ConnectorHandlesAndWaypointsUpdated>(eventData).ConnectorId
            },
            nameof(ConnectorLabelUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorLabel)          
            {
                ConnectorId = Deserialize<ConnectorLabelUpdated>(eventData).ConnectorId,
                ConnectorLabel = Deserialize<ConnectorLabelUpdated>(eventData).NewLabel
            },
            nameof(ConnectorReconnected) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorReconnect)
            {
                ConnectorId = Deserialize<ConnectorReconnected>(eventData).ConnectorId
            },
            nameof(ConnectorStyleUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorStyle)
            {
                ConnectorId = Deserialize<ConnectorStyleUpdated>(eventData).ConnectorId
            },
            nameof(ConnectorTypeChanged) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorType)
            {
                ConnectorId = Deserialize<ConnectorTypeChanged>(eventData).ConnectorId,
                ConnectionType = Deserialize<ConnectorTypeChanged>(eventData).NewConnectorType
            },
            nameof(PropertyValueUpdatedOnConnector) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.ConnectorProperty)
            {
                ConnectorId = Deserialize<PropertyValueUpdatedOnConnector>(eventData).ConnectorId,
                PropertyId = Deserialize<PropertyValueUpdatedOnConnector>(eventData).PropertyId,
                ConnectorPropertyValue = Deserialize<PropertyValueUpdatedOnConnector>(eventData).NewValue
            },
            nameof(NodeLabelUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodeLabel)     
            {
                NodeId = Deserialize<NodeLabelUpdated>(eventData).NodeId,
                NodeLabel = Deserialize<NodeLabelUpdated>(eventData).NewLabel
            },
            nameof(NodeMovedOnMap) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodePlacement)
            {
                NodeId = Deserialize<NodeMovedOnMap>(eventData).NodeId
            },
            nameof(NodeSizeUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodeSize)
            {
                NodeId = Deserialize<NodeSizeUpdated>(eventData).NodeId
            },
            nameof(NodeStyleUpdated) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodeStyle)
            {
                NodeId = Deserialize<NodeStyleUpdated>(eventData).NodeId
            },          
            nameof(NodeTypeChanged) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodeType)
            {
                NodeId = Deserialize<NodeTypeChanged>(eventData).NodeId,
                NodeType = Deserialize<NodeTypeChanged>(eventData).NewNodeType
            },
            nameof(PropertyValueUpdatedOnNode) => new(MapActivityDomainEventAction.Updated, MapActivityEventSubject.NodeProperty)
            {
                NodeId = Deserialize<PropertyValueUpdatedOnNode>(eventData).NodeId,
                PropertyId = Deserialize<PropertyValueUpdatedOnNode>(eventData).PropertyId,
                PropertyValue = Deserialize<PropertyValueUpdatedOnNode>(eventData).NewValue,
                PropertyAdditionalValue = Deserialize<PropertyValueUpdatedOnNode>(eventData).AdditionalValue,
                PropertyCatalogRowValues = Deserialize<PropertyValueUpdatedOnNode>(eventData).CatalogRowValues,
                PropertyOrgStructValues = Deserialize<PropertyValueUpdatedOnNode>(eventData).OrgStructValues,
                PropertyFileEntities = Deserialize<PropertyValueUpdatedOnNode>(eventData).FileEntities,
            },
            _ => throw new NotImplementedException($"Event type {eventType} is not implemented"),
        };
    }

    /// <summary>
    /// Delete arms copy mostly ids. NodeMarker from MarkerRemovedFromNode is the only non-id value
    /// kept. MapUnreferenced keeps only the node id, so unlike MapReferenced it sets no referencing
    /// map id.
    /// </summary>
    private static MapActivityHistoryDomainEventInfoDto DeserializeDeleteEventData(string eventType, string eventData)
    {
        return eventType switch
        {
            nameof(CalloutRemovedFromMap) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.Callout)
            {
                CalloutId = Deserialize<CalloutRemovedFromMap>(eventData).CalloutId,
            },
            nameof(PropertyTemplateDetachedFromCallout) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.CalloutProperty)
            {
                PropertyTemplateId = Deserialize<PropertyTemplateDetachedFromCallout>(eventData).PropertyTemplateId,
                CalloutId = Deserialize<PropertyTemplateDetachedFromCallout>(eventData).CalloutId
            },
            nameof(ConnectorRemovedFromMap) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.Connector)
            {
                ConnectorId = Deserialize<ConnectorRemovedFromMap>(eventData).ConnectorId
            },
            nameof(MarkerRemovedFromConnector) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.ConnectorMarker)
            {
                ConnectorId = Deserialize<MarkerRemovedFromConnector>(eventData).ConnectorId,
            },
            nameof(PropertyRemovedFromConnector) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.ConnectorProperty)
            {
                ConnectorId = Deserialize<PropertyRemovedFromConnector>(eventData).ConnectorId
            },
            nameof(NestedMapUnlinked) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.MapLinking)
            {
                NodeId = Deserialize<NestedMapUnlinked>(eventData).NodeId,
                LinkingMapId = Deserialize<NestedMapUnlinked>(eventData).ChildMapId,
            },
            nameof(MapUnreferenced) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.MapReferencing)
            {
                NodeId = Deserialize<MapUnreferenced>(eventData).NodeId
            },           
            nameof(MarkerRemovedFromNode) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.NodeMarker)
            {
                NodeId = Deserialize<MarkerRemovedFromNode>(eventData).NodeId,
                NodeMarker = Deserialize<MarkerRemovedFromNode>(eventData).Marker
            },
            nameof(NodeRemovedFromMap) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.Node)
            {
                NodeId = Deserialize<NodeRemovedFromMap>(eventData).NodeId
            },          
            nameof(PropertyRemovedFromNode) => new(MapActivityDomainEventAction.Deleted, MapActivityEventSubject.NodeProperty)
            {
                NodeId = Deserialize<PropertyRemovedFromNode>(eventData).NodeId
            },
            _ => throw new NotImplementedException($"Event type {eventType} is not implemented"),
        };
    }

    /// <summary>
    /// Parses with the serializer options exposed by EventStore. A payload that parses to null,
    /// such as the JSON literal null, throws BusinessValidationException; malformed JSON throws the
    /// serializer's own JsonException instead.
    /// </summary>
    private static TValue Deserialize<TValue>(string json)
        => JsonSerializer.Deserialize<TValue>(json, EventStore.EventDataSerializerOptions) ?? throw new BusinessValidationException($"Error while deserializing event data to type {nameof(TValue)}");

    /// <summary>
    /// Eleven creation names, one per arm in DeserializeCreateEventData, compared with the stored
    /// EventType string. nameof yields the bare class name, so renaming an event class changes
    /// which stored rows are selected.
    /// </summary>
    private static readonly string[] CreateEventTypes =
    [
        nameof(CalloutAddedToMap),
        nameof(ConnectorAddedToMap),
        nameof(MarkerAddedToConnector),
        nameof(PropertyAddedToConnector),
        nameof(MapCreated),
        nameof(NestedMapLinked),
        nameof(MarkerAddedToNode),
        nameof(NodeAddedToMap),
        nameof(PropertyAddedToNode),
        nameof(PropertyTemplateAttachedToCallout),
        nameof(MapReferenced)
    ];

    /// <summary>
    /// Sixteen update names, one per arm in DeserializeUpdateEventData. Only membership matters,
    /// because lookups go through Contains.
    /// </summary>
    private static readonly string[] UpdateEventTypes =
    [
        nameof(CalloutMovedOnMap),
        nameof(CalloutSizeUpdatedOnMap),
        nameof(CalloutStyleUpdatedOnMap),
        nameof(CalloutValueUpdatedOnMap),
        nameof(ConnectorHandlesAndWaypointsUpdated),
        nameof(ConnectorLabelUpdated),
        nameof(ConnectorReconnected),
        nameof(ConnectorStyleUpdated),
        nameof(ConnectorTypeChanged),
        nameof(PropertyValueUpdatedOnConnector),
        nameof(NodeLabelUpdated),
        nameof(NodeMovedOnMap),
        nameof(NodeSizeUpdated),
        nameof(NodeStyleUpdated),
        nameof(NodeTypeChanged),
        nameof(PropertyValueUpdatedOnNode)
    ];

    /// <summary>
    /// Ten delete names, one per arm in DeserializeDeleteEventData. A name placed in two lists
    /// would always be routed by whichever list DeserializeEventData checks first.
    /// </summary>
    private static readonly string[] DeleteEventTypes =
    [
        nameof(CalloutRemovedFromMap),
        nameof(PropertyTemplateDetachedFromCallout),
        nameof(ConnectorRemovedFromMap),
        nameof(MarkerRemovedFromConnector),
        nameof(PropertyRemovedFromConnector),
        nameof(NestedMapUnlinked),
        nameof(MapUnreferenced),
        nameof(MarkerRemovedFromNode),
        nameof(NodeRemovedFromMap),
        nameof(PropertyRemovedFromNode)
    ];

    /// <summary>
    /// The 37 names of the three lists. They feed both the database filter, where EF Core
    /// translates Contains on the array into a membership test, and the in-memory filter in
    /// NotifyNewMapActivityHistory. Static field initializers run in textual order, so this line
    /// must stay below the three arrays; placed above them, it would spread null arrays and fail
    /// when the type is first initialized.
    /// </summary>
    private static readonly string[] ImplementedEventTypes = [.. CreateEventTypes, .. UpdateEventTypes, .. DeleteEventTypes];
}
