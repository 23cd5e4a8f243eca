/*
 * Builds a process graph from the most frequent recorded events rather than from actions. Events
 * are counted by (type, info, process name) from two sources: the project logs, and events the
 * gray log repository returns for the gray processes' action time ranges. The counts are summed
 * and the top _eventRating keys kept. Each project log's events, and then the filtered gray events
 * as one batch, pass through AddEventsToGraph. That method picks distinct top events and hands
 * them to InsertEventsIntoGraph to be chained from Start to End. A set of inserted labels is
 * shared across the project logs and cleared before the gray pass.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.TaskMining.GraphBuilders
{
    public class EventsProcessGraphBuilder : IProcessGraphBuilder
    {
        private readonly IReadOnlyList<TaskRecorderProjectLog> _projectLogs;
        private readonly IReadOnlyList<UniversalRecorderProcess> _grayRecorderProcesses;
        /// <summary>
        /// Maximum number of distinct event keys kept for the graph.
        /// </summary>
        private readonly int _eventRating;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly IGrayLogRepository _grayLogRepository;

        public EventsProcessGraphBuilder(
            IReadOnlyList<TaskRecorderProjectLog> projectLogs,
            IReadOnlyList<UniversalRecorderProcess> grayRecorderProcesses,
            int eventRating, IStringLocalizer<SharedResource> localizer, IGrayLogRepository grayLogRepository)
        {
            _projectLogs = projectLogs;
            _grayRecorderProcesses = grayRecorderProcesses;
            _eventRating = eventRating;
            _localizer = localizer;
            _grayLogRepository = grayLogRepository;
        }

        public async Task<ProcessGraph> BuildAsync(CancellationToken cancellationToken)
        {
            var graph = new ProcessGraph(_localizer["Start"], _localizer["End"]);

            // Source log and time window of each gray action; when this list is empty the
            // repository is never queried and the gray side contributes nothing.
            var logTimeRanges = _grayRecorderProcesses
                .SelectMany(p => p.ProcessActions.Select(a => (a.SourceLogId, a.StartEventTime, a.EndEventTime)))
                .ToList();

            var unifiedEvents = _projectLogs
                .SelectMany(l => l.LogEvents)
                .Select(e => new UnifiedEvent(e))
                .ToList();

            var pgFrequencies = unifiedEvents
                .GroupBy(e => e.GetKey())
                .ToDictionary(g => g.Key, g => g.Count());

            var grayFrequencies = logTimeRanges.Any()
                ? await _grayLogRepository.GetEventFrequencies(logTimeRanges, cancellationToken)
                : new Dictionary<(EventType, string, string), int>();

            var combinedFrequencies = MergeFrequencies(pgFrequencies, grayFrequencies);

            // Keys with empty info or process name are dropped before ranking; e.g. with
            // _eventRating 2 and counts A:7, B:5, C:1, only A and B remain.
            var topNEvents = combinedFrequencies
                .Where(x => !string.IsNullOrEmpty(x.Key.Item2) && !string.IsNullOrEmpty(x.Key.Item3))
                .OrderByDescending(x => x.Value)
                .Take(_eventRating)
                .ToDictionary(x => x.Key, x => x.Value);

            // With no ranked events the graph holds only what its constructor created.
            if (topNEvents.Count == 0)
            {
                return graph;
            }

            // Shared across all project logs, so a label is placed only in the first log where it
            // occurs.
            var insertedEvents = new HashSet<string>();

            foreach (var log in _projectLogs)
            {
                var events = log.LogEvents
                    .OrderBy(e => e.EventTime)
                    .Select(e => new UnifiedEvent(e))
                    .ToList();

                AddEventsToGraph(graph, events, topNEvents, insertedEvents);
            }

            // Cleared so the gray pass can add labels the project logs already placed.
            insertedEvents.Clear();

            var topNKeys = topNEvents.Keys.ToList();

            var grayEvents = logTimeRanges.Any()
                ? (await _grayLogRepository.GetFilteredEventsByKeys(logTimeRanges, topNKeys, cancellationToken))
                    .Select(e => new UnifiedEvent(e)).ToList()
                : new List<UnifiedEvent>();

            AddEventsToGraph(graph, grayEvents, topNEvents, insertedEvents);

            return graph;
        }

        private Dictionary<(EventType, string, string), int> MergeFrequencies(
            Dictionary<(EventType, string, string), int> freq1,
            Dictionary<(EventType, string, string), int> freq2)
        {
            // Copies the first map and adds the second's counts, summing shared keys; e.g. 3 and 2
            // for one key give 5.
            var merged = new Dictionary<(EventType, string, string), int>(freq1);

            foreach (var (key, value) in freq2)
            {
                if (!merged.TryAdd(key, value))
                    merged[key] += value;
            }

            return merged;
        }

        /// <summary>
        /// Collects, in the given event order, each top-ranked event whose localized label is new
        /// both to this batch and to insertedEvents, storing its combined count. Selection uses the
        /// raw key and deduplication uses the label, so keys that format alike are kept once. The
        /// gray flag comes from the first event; an empty list gives false and inserts nothing.
        /// </summary>
        private void AddEventsToGraph(ProcessGraph processGraph, List<UnifiedEvent> events, Dictionary<(EventType, string, string), int> topNEvents, HashSet<string> insertedEvents)
        {
            var eventsToInsert = new Dictionary<string, int>();

            foreach (var e in events)
            {
                var key = e.GetKey();
                var formattedKey = e.GetFormattedKey(_localizer);

                if (topNEvents.TryGetValue(key, out var count) &&
                    !eventsToInsert.ContainsKey(formattedKey) &&
                    !insertedEvents.Contains(formattedKey))
                {
                    eventsToInsert.Add(formattedKey, count);
                    insertedEvents.Add(formattedKey);
                }
            }

            InsertEventsIntoGraph(processGraph, eventsToInsert, events.FirstOrDefault()?.IsGrayEvent ?? false);
        }

        /// <summary>
        /// Chains the events in the dictionary's enumeration order. The first gets a Start node and
        /// edge carrying its count, each later one an edge from the event pushed before it, and the
        /// last an End node and edge carrying its count. All costs and edge weights are 0.
        /// </summary>
        private void InsertEventsIntoGraph(ProcessGraph processGraph, Dictionary<string, int> events, bool isGrayEvent)
        {
            if (!events.Any())
                return;

            var currentIndex = 0;
            var eventStack = new Stack<KeyValuePair<string, int>>();

            foreach (var currentEvent in events)
            {
                processGraph.AddNode(currentEvent, 0, isGrayEvent);

                if (currentIndex == 0)
                {
                    processGraph.AddStartNode(_localizer["Start"], currentEvent.Value, 0, isGrayEvent);
                    processGraph.AddEdgeFromStart(_localizer["Start"], currentEvent.Key, currentEvent.Value, 0,
                        isGrayEvent);
                }

                if (currentIndex > 0)
                {
                    // Peek returns the event pushed on the previous iteration.
                    var previousEvent = eventStack.Peek();
                    processGraph.AddEdge(previousEvent, currentEvent, 0, isGrayEvent);
                }

                if (currentIndex == events.Count - 1)
                {
                    processGraph.AddEndNode(_localizer["End"], currentEvent.Value, 0, isGrayEvent);
                    processGraph.AddEdgeToEnd(currentEvent.Key, _localizer["End"], currentEvent.Value, 0, isGrayEvent);
                }

                eventStack.Push(currentEvent);
                currentIndex += 1;
            }
        }

        private class UnifiedEvent
        {
            public DateTime EventTime { get; }
            public EventType EventType { get; }
            public string Info { get; }
            public string ProcessName { get; }
            public bool IsGrayEvent { get; }
            public int LogId { get; }

            public UnifiedEvent(TaskRecorderProjectLogEvent evt)
            {
                EventTime = evt.EventTime;
                // An unrecognised Type string leaves the default EventType value instead of
                // throwing; LogId stays 0 for project events.
                Enum.TryParse(evt.Type, out EventType eventType);
                EventType = eventType;
                Info = evt.Info;
                ProcessName = evt.ProcessName;
                IsGrayEvent = false;
            }

            public UnifiedEvent(GrayUserEvent evt)
            {
                EventTime = evt.EventTime;
                EventType = evt.EventType;
                Info = evt.ControlContent;
                ProcessName = evt.ProcessName;
                IsGrayEvent = true;
                LogId = evt.UserTaskRecordId;
            }

            /// <summary>
            /// Raw identity used for counting and for matching against the top-ranked set.
            /// </summary>
            public (EventType, string, string) GetKey() => (EventType, Info, ProcessName);

            /// <summary>
            /// Forms the display label by putting the localized event type, info and process name
            /// into a localized template.
            /// </summary>
            public string GetFormattedKey(IStringLocalizer<SharedResource> localizer)
            {
                var event_type = localizer[EventType.ToString()].ToString();
                return string.Format(localizer["{0} on {1} in {2}"], event_type, Info, ProcessName);
            }
        }
    }
}
