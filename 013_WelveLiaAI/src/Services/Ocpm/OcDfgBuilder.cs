/*
 * Turns OCEL events and their event-to-object links into directly-follows statistics. Each path
 * first indexes events by EventId. It then groups the links per object, resolves them to events
 * (dropping links whose event is not in the index) and orders each object's events with
 * OrderByEventOrder. Consecutive events in that order form an edge. Build merges every object type
 * into one OcDfg with per-type node counts, edge frequencies and average gaps, while
 * BuildPerspective and BuildObjectTraces work on a single object type and also return per-object
 * traces.
 */
namespace WelveLia.AI.Services.Ocpm;

using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Graph;
using WelveLia.Mining.Models;
using DfgEdge = WelveLia.Mining.Models.DfgEdge;
using DfgNode = WelveLia.Mining.Models.DfgNode;

/// <summary>
/// Builds an object-centric directly-follows graph (OCµDFG) from OCEL events and their object links.
/// </summary>
public static class OcDfgBuilder
{
    /// <summary>
    /// Returns the combined graph. When filterObjectType is null or empty every link is used;
    /// otherwise only links of that type are used, so ObjectTypes and ObjectCounts then hold at
    /// most that one type.
    /// </summary>
    public static OcDfg Build(
        IReadOnlyList<OcelEvent> events,
        IReadOnlyList<OcelEventObject> eventObjects,
        string? filterObjectType = null)
    {
        // With no events, no link could resolve to an event, so an empty OcDfg is returned before
        // any indexing.
        if (events.Count == 0)
        {
            return new OcDfg();
        }

        var eventIndex = BuildEventIndex(events);

        var filteredEventObjects = string.IsNullOrEmpty(filterObjectType)
            ? eventObjects
            : (IReadOnlyList<OcelEventObject>)eventObjects
                .Where(link => link.ObjectType == filterObjectType)
                .ToList();

        // Group by (ObjectType, ObjectId), order each group by event order
        var grouped = GroupByObject(filteredEventObjects, eventIndex);

        // Build nodes and edges
        var edgeCounts = new Dictionary<(string, string, string), (int Count, TimeSpan TotalDuration)>();
        // Maps activity to object type to the number of events of that activity across objects of
        // that type. An event linked to two objects of the same type is counted once per object.
        var objectCountsByActivity = new Dictionary<string, Dictionary<string, int>>();
        var objectTypesSet = new Dictionary<string, HashSet<string>>(); // ObjectType → distinct ObjectIds

        foreach (var ((objectType, objectId), objectEvents) in grouped)
        {
            // A group is empty when none of its links point to an indexed event; skipping it keeps
            // that object out of ObjectCounts.
            if (objectEvents.Count == 0)
            {
                continue;
            }

            // Track distinct object ids per type
            if (!objectTypesSet.TryGetValue(objectType, out var ids))
            {
                ids = new HashSet<string>();
                objectTypesSet[objectType] = ids;
            }
            ids.Add(objectId);

            for (var i = 0; i < objectEvents.Count; i++)
            {
                var activity = objectEvents[i].Activity;

                // Node: activity appears for this object type
                if (!objectCountsByActivity.TryGetValue(activity, out var activityMap))
                {
                    activityMap = [];
                    objectCountsByActivity[activity] = activityMap;
                }
                activityMap.TryGetValue(objectType, out var currentCount);
                activityMap[objectType] = currentCount + 1;

                // Edge: current event → next event (context: this object type)
                if (i + 1 < objectEvents.Count)
                {
                    var nextEvent = objectEvents[i + 1];
                    // Edges are keyed by object type as well, so the same A→B pair gets a separate
                    // count per type. Example: an object with A at minute 0, B at minute 10 and C
                    // at minute 15 yields A→B with 10 minutes and B→C with 5 minutes.
                    var edge = (activity, nextEvent.Activity, objectType);

                    var duration = nextEvent.Timestamp - objectEvents[i].Timestamp;
                    if (edgeCounts.TryGetValue(edge, out var existing))
                    {
                        // Durations are only summed here; they are divided by Count when the edge
                        // list is built.
                        edgeCounts[edge] = (existing.Count + 1, existing.TotalDuration + duration);
                    }
                    else
                    {
                        edgeCounts[edge] = (1, duration);
                    }
                }
            }
        }

        // Build edge list with averages
        List<OcDfgEdge> edges = [.. edgeCounts.Select(kvp => new OcDfgEdge(
            Source: kvp.Key.Item1,
            Target: kvp.Key.Item2,
            ObjectType: kvp.Key.Item3,
            Frequency: kvp.Value.Count,
            AvgDuration: kvp.Value.Count > 0 ? kvp.Value.TotalDuration / kvp.Value.Count : TimeSpan.Zero))];

        // Build duration lookup per (activity, object type)
        var durationAggregation = new Dictionary<(string Activity, string ObjectType), (long TotalSeconds, int Count)>();
        // This second pass over the same groups counts only events that carry DurationSeconds, so
        // the node averages below cover those events alone.
        foreach (var ((objectType, _), objectEvents) in grouped)
        {
            foreach (var evt in objectEvents)
            {
                if (evt.DurationSeconds.HasValue)
                {
                    var key = (evt.Activity, objectType);
                    if (durationAggregation.TryGetValue(key, out var existing))
                    {
                        durationAggregation[key] = (existing.TotalSeconds + evt.DurationSeconds.Value, existing.Count + 1);
                    }
                    else
                    {
                        durationAggregation[key] = (evt.DurationSeconds.Value, 1);
                    }
                }
            }
        }

        // Build node list with durations
        List<OcDfgNode> nodes = [.. objectCountsByActivity.Select(kvp =>
        {
            var durationByType = new Dictionary<string, TimeSpan>();
            foreach (var objectType in kvp.Value.Keys)
            {
                if (durationAggregation.TryGetValue((kvp.Key, objectType), out var agg) && agg.Count > 0)
                {
                    // The cast to double keeps fractions, e.g. durations 10 and 25 give 35 / 2 =
                    // 17.5 seconds. Types whose events had no duration get no entry in
                    // durationByType.
                    var avgSeconds = (double)agg.TotalSeconds / agg.Count;
                    durationByType[objectType] = TimeSpan.FromSeconds(avgSeconds);
                }
            }
            return new OcDfgNode(kvp.Key, kvp.Value, durationByType);
        })];

        // Holds only types that had at least one object with a resolved event, because empty
        // groups were skipped above.
        var objectTypes = objectTypesSet.Keys.ToList();

        return new OcDfg
        {
            Nodes = nodes,
            Edges = edges,
            ObjectTypes = objectTypes,
            ObjectCounts = objectTypesSet.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Count)
        };
    }

    /// <summary>
    /// Builds a single-object-type perspective from the events: per-object traces,
    /// activity frequencies and directly-follows edges for that object type.
    /// </summary>
    public static OcelPerspective BuildPerspective(
        IReadOnlyList<OcelEvent> events,
        IReadOnlyList<OcelEventObject> eventObjects,
        string objectType)
    {
        // There is no early return for empty input here; an empty list simply yields an empty
        // index and no traces.
        var eventIndex = BuildEventIndex(events);

        // Get all traces for this object type (in event order)
        var traces = BuildObjectTracesInternal(eventObjects, eventIndex, objectType);

        // Build nodes from traces: activity → frequency count in this object type
        var activityFrequencies = new Dictionary<string, int>();
        var edgeFrequencies = new Dictionary<(string, string), (int Count, TimeSpan TotalDuration)>();

        // The traces already exclude objects with no resolved events, so ObjectCount below equals
        // the number of objects that produced at least one event.
        foreach (var trace in traces)
        {
            for (var i = 0; i < trace.Events.Count; i++)
            {
                var activity = trace.Events[i].ActivityName;
                activityFrequencies.TryGetValue(activity, out var activityCount);
                activityFrequencies[activity] = activityCount + 1;

                // Edge: activity at i → activity at i+1 (in event order)
                if (i + 1 < trace.Events.Count)
                {
                    var edge = (activity, trace.Events[i + 1].ActivityName);
                    var duration = trace.Events[i + 1].Timestamp - trace.Events[i].Timestamp;
                    if (edgeFrequencies.TryGetValue(edge, out var existing))
                    {
                        edgeFrequencies[edge] = (existing.Count + 1, existing.TotalDuration + duration);
                    }
                    else
                    {
                        edgeFrequencies[edge] = (1, duration);
                    }
                }
            }
        }

        // Nodes carry only the frequency; the duration argument is fixed at TimeSpan.Zero and both
        // flags at false.
        var nodes = activityFrequencies
            .Select(kvp => new DfgNode(kvp.Key, kvp.Value, TimeSpan.Zero, false, false))
            .ToList();

        var edges = edgeFrequencies
            .Select(kvp => new DfgEdge(
                Source: kvp.Key.Item1,
                Target: kvp.Key.Item2,
                Frequency: kvp.Value.Count,
                AvgDuration: kvp.Value.Count > 0
                    ? kvp.Value.TotalDuration / kvp.Value.Count
                    : TimeSpan.Zero))
            .ToList();

        return new OcelPerspective
        {
            ObjectType = objectType,
            Dfg = new WelveLia.Mining.Models.DirectlyFollowsGraph(nodes, edges),
            Traces = traces,
            ObjectCount = traces.Count
        };
    }

    /// <summary>
    /// Builds its own index from events and returns the same per-object traces that
    /// BuildPerspective works from.
    /// </summary>
    public static IReadOnlyList<OcelObjectTrace> BuildObjectTraces(
        IReadOnlyList<OcelEvent> events,
        IReadOnlyList<OcelEventObject> eventObjects,
        string objectType)
    {
        var eventIndex = BuildEventIndex(events);
        return BuildObjectTracesInternal(eventObjects, eventIndex, objectType);
    }

    /// <summary>
    /// Counts directly-follows pairs for one object type using an index the caller supplies, so
    /// several calls can share one index. Unlike BuildPerspective, it records no durations and no
    /// activity counts.
    /// </summary>
    public static Dictionary<(string, string), int> BuildPerspectiveEdgeFrequencies(
        IReadOnlyList<OcelEventObject> eventObjects,
        Dictionary<Guid, OcelEvent> eventIndex,
        string objectType)
    {
        var groups = eventObjects
            .Where(link => link.ObjectType == objectType)
            .ToList()
            .GroupBy(link => link.ObjectId)
            .Select(group => group
                .Where(link => eventIndex.ContainsKey(link.EventId))
                .Select(link => eventIndex[link.EventId])
                .OrderByEventOrder()
                .ToList())
            .ToList();

        var frequencies = new Dictionary<(string, string), int>();
        foreach (var group in groups)
        {
            // A group with zero or one events makes the upper bound 0 or less, so it adds no edge.
            for (var i = 0; i < group.Count - 1; i++)
            {
                var edge = (group[i].Activity, group[i + 1].Activity);
                frequencies.TryGetValue(edge, out var count);
                frequencies[edge] = count + 1;
            }
        }

        return frequencies;
    }

    public static Dictionary<Guid, OcelEvent> BuildEventIndex(IReadOnlyList<OcelEvent> events)
    {
        // ToDictionary throws ArgumentException when two events share an EventId, so every method
        // that builds its index here needs unique ids.
        return events.ToDictionary(ocelEvent => ocelEvent.EventId);
    }

    // ── Private: Grouping ──

    private static Dictionary<(string ObjectType, string ObjectId), List<OcelEvent>> GroupByObject(
        IReadOnlyList<OcelEventObject> eventObjects,
        Dictionary<Guid, OcelEvent> eventIndex)
    {
        // The key includes ObjectType, so equal ObjectIds under different types stay separate
        // objects.
        return eventObjects
            .GroupBy(link => (link.ObjectType, link.ObjectId))
            .ToDictionary(
                group => group.Key,
                group => group
                    .Where(link => eventIndex.ContainsKey(link.EventId))
                    .Select(link => eventIndex[link.EventId])
                    .OrderByEventOrder()
                    .ToList());
    }

    // ── Private: per-object-type grouping ──

    private static IReadOnlyList<OcelObjectTrace> BuildObjectTracesInternal(
        IReadOnlyList<OcelEventObject> eventObjects,
        Dictionary<Guid, OcelEvent> eventIndex,
        string objectType)
    {
        // Grouping is by ObjectId alone here because the filter has already fixed the type.
        return eventObjects
            .Where(link => link.ObjectType == objectType)
            .ToList()
            .GroupBy(link => link.ObjectId)
            .Select(group =>
            {
                var orderedEvents = group
                    .Where(link => eventIndex.ContainsKey(link.EventId))
                    .Select(link => eventIndex[link.EventId])
                    .OrderByEventOrder()
                    .ToList();

                // Each event is mapped to an ActivityEvent; DurationSeconds, when present, becomes
                // a TimeSpan and is null otherwise.
                var activityEvents = orderedEvents
                    .Select(ocelEvent => new ActivityEvent(
                        ocelEvent.Activity,
                        ocelEvent.Timestamp,
                        ocelEvent.EndTimestamp,
                        ocelEvent.DurationSeconds.HasValue
                            ? TimeSpan.FromSeconds(ocelEvent.DurationSeconds.Value)
                            : null,
                        ocelEvent.Metadata))
                    .ToList();

                return new OcelObjectTrace(group.Key, objectType, activityEvents);
            })
            .Where(trace => trace.Events.Count > 0)
            .ToList();
    }
}
