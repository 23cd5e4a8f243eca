/*
 * Turns OCEL event-object links into one lifecycle model per object type. Links are grouped into
 * per-object traces of known events, and ResolveState maps each event to a state. Consecutive
 * states in a trace then yield visit counts, sojourn gaps and transitions. The per-type
 * dictionaries are filled in one pass over the traces and only afterwards turned into ObjectState
 * and ObjectStateTransition records, with each trace's final state feeding the current-state
 * distribution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Services.Graph;

namespace WelveLia.AI.Services.Ocpm;

public sealed record ObjectIdPage(IReadOnlyList<string> ObjectIds, bool Truncated);

/// <summary>
/// Builds per-object-type lifecycle state machines from an OCEL log.
/// States are the distinct activities each object type visits (or a lifecycle attribute's
/// distinct values, when one is configured for the type). Transitions carry their count and
/// mean duration between the two states.
/// </summary>
public static class ObjectLifecycleBuilder
{
    public static IReadOnlyList<ObjectLifecycleModel> Build(
        IReadOnlyList<OcelEvent> events,
        IReadOnlyList<OcelEventObject> eventObjects,
        IReadOnlyDictionary<string, string> stateAttributeByType)
    {
        // ToDictionary throws if two events share an EventId. Links whose EventId is absent here
        // are dropped from their trace below.
        var eventIndex = events.ToDictionary(evt => evt.EventId);

        // Group the object-event links by (objectType, objectId): each group is one object's
        // trace, made up of the events the OCEL links it to.
        var traces = eventObjects
            .GroupBy(link => (link.ObjectType, link.ObjectId))
            .Select(objectGroup => (
                ObjectType: objectGroup.Key.ObjectType,
                Events: OcelEventOrder.OrderByEventOrder(
                    objectGroup.Where(link => eventIndex.ContainsKey(link.EventId))
                               .Select(link => eventIndex[link.EventId])).ToList()))
            .Where(trace => trace.Events.Count > 0);

        var results = new List<ObjectLifecycleModel>();

        foreach (var group in traces.GroupBy(trace => trace.ObjectType))
        {
            // A type with no entry leaves stateAttribute null, so ResolveState falls back to the
            // activity name.
            stateAttributeByType.TryGetValue(group.Key, out var stateAttribute);

            var stateSequences = group
                .Select(trace => trace.Events.Select(evt =>
                        (State: ResolveState(evt, stateAttribute), evt.Timestamp))
                    .ToList())
                .ToList();

            var stateCounts = new Dictionary<string, int>();
            var stateSojournTimes = new Dictionary<string, List<TimeSpan>>();
            var transitionCounts = new Dictionary<(string, string), (int Count, TimeSpan TotalDuration)>();
            var currentStateDistribution = new Dictionary<string, int>();

            // Worked trace: A at 0m, A at 2m, B at 5m gives counts A=2 and B=1, A sojourns [2m,
            // 3m], one A→B transition of 3m, and terminal state B.
            foreach (var sequence in stateSequences)
            {
                var terminalState = sequence[^1].State;
                currentStateDistribution.TryGetValue(terminalState, out var previousCount);
                currentStateDistribution[terminalState] = previousCount + 1;

                for (var i = 0; i < sequence.Count; i++)
                {
                    var (state, timestamp) = sequence[i];
                    stateCounts.TryGetValue(state, out var stateCount);
                    stateCounts[state] = stateCount + 1;

                    // The last event has no successor, so it counts as a visit but adds no sojourn
                    // and no transition.
                    if (i + 1 >= sequence.Count)
                        continue;

                    var gap = sequence[i + 1].Timestamp - timestamp;

                    if (!stateSojournTimes.TryGetValue(state, out var sojourns))
                    {
                        sojourns = new List<TimeSpan>();
                        stateSojournTimes[state] = sojourns;
                    }
                    sojourns.Add(gap);

                    var nextState = sequence[i + 1].State;
                    // A repeated state is not a transition, yet its gap is already in the sojourn
                    // list, so time across a self-loop still counts toward that state.
                    if (state == nextState)
                        continue;

                    var key = (state, nextState);
                    transitionCounts[key] = transitionCounts.TryGetValue(key, out var existing)
                        ? (existing.Count + 1, existing.TotalDuration + gap)
                        : (1, gap);
                }
            }

            var states = stateCounts
                .Select(kvp =>
                {
                    // A state seen only as the last event of traces has no sojourns and reports
                    // zero mean and median.
                    var sojourns = (stateSojournTimes.GetValueOrDefault(kvp.Key) ?? new List<TimeSpan>())
                        .OrderBy(sojourn => sojourn)
                        .ToList();
                    var meanSojourn = sojourns.Count > 0
                        ? TimeSpan.FromTicks((long)sojourns.Average(sojourn => sojourn.Ticks))
                        : TimeSpan.Zero;
                    // For even counts this takes the upper middle: sojourns [1m, 2m, 3m, 4m] give
                    // index 2, so 3m.
                    var medianSojourn = sojourns.Count > 0 ? sojourns[sojourns.Count / 2] : TimeSpan.Zero;
                    return new ObjectState(kvp.Key, kvp.Value, meanSojourn, medianSojourn);
                })
                .ToList();

            // Every stored Count is at least 1, so TotalDuration / Count is the mean transition
            // duration with no zero divisor.
            var transitions = transitionCounts
                .Select(kvp => new ObjectStateTransition(
                    kvp.Key.Item1,
                    kvp.Key.Item2,
                    kvp.Value.Count,
                    kvp.Value.TotalDuration / kvp.Value.Count))
                .ToList();

            results.Add(new ObjectLifecycleModel
            {
                ObjectType = group.Key,
                States = states,
                Transitions = transitions,
                CurrentStateDistribution = currentStateDistribution
            });
        }

        return results;
    }

    /// <summary>
    /// Uses the configured attribute's value when the type has one and the event carries it
    /// non-empty; otherwise the event's activity is the state.
    /// </summary>
    private static string ResolveState(OcelEvent evt, string? stateAttribute)
    {
        if (!string.IsNullOrEmpty(stateAttribute)
            && evt.Metadata.TryGetValue(stateAttribute, out var attributeValue)
            && !string.IsNullOrEmpty(attributeValue))
        {
            return attributeValue;
        }

        return evt.Activity;
    }
}
