/*
 * Marks up a recorded user-event log against one task-recorder project: it finds runs of events
 * that resemble the project's ranked actions, matches the project's action templates inside each
 * run, and returns each run as a candidate process split into actions. The event masks read the
 * raw copies that PrepareLogForMarkup saves, and clustering compares the values it normalizes, so
 * it has to be called before MarkupLog. MarkupLog chains FindClusterEvents,
 * FindProcessesWithActions and FilterBySimilarity, and BuildEventMaskForEvents gives each
 * clustered event a fresh Id and mask. All steps change the log's event objects in place and read
 * the shared search settings.
 */
using System.Text;
using System.Text.RegularExpressions;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Helpers.TaskMining;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.TaskMining.Markup;

/// <summary>
/// Holds one project, one log and the search settings for a single markup run; the state is set
/// once in the constructor and never replaced.
/// </summary>
public sealed class MarkupLogByEventsAndActionsAlgorithm : ILogMarkupAlgorithm
{
    private TaskRecorderProject _project;
    private GrayLog _log;
    /// <summary>
    /// Keyed by project Id; only the entry for _project is ever read.
    /// </summary>
    private Dictionary<Guid, MarkupByEventsAndActionsProjectData> _markupDataByProject;
    private ProcessSearchSettings _processSearchSettings;

    public MarkupLogByEventsAndActionsAlgorithm(TaskRecorderProject project, GrayLog log,
        Dictionary<Guid, MarkupByEventsAndActionsProjectData> markupDataByProject,
        ProcessSearchSettings processSearchSettings)
    {
        _project = project;
        _log = log;
        _markupDataByProject = markupDataByProject;
        _processSearchSettings = processSearchSettings;
    }

    /// <summary>
    /// Walks every event in the log and rewrites the process name, control type and control content
    /// in place.
    /// </summary>
    public void PrepareLogForMarkup()
    {
        foreach (var userEvent in _log.UserEvents)
        {
            // The raw copies are taken before normalizing, so the event masks keep the original
            // text while clustering compares the normalized values.
            userEvent.ControlContentRaw = userEvent.ControlContent;
            userEvent.ControlTypeRaw = userEvent.ControlType;
            userEvent.ProcessNameRaw = userEvent.ProcessName;

            userEvent.ControlContent = TextProcessHelper.NormalizeText(userEvent.ControlContent);
            userEvent.ControlType = TextProcessHelper.NormalizeText(userEvent.ControlType);
            userEvent.ProcessName = TextProcessHelper.NormalizeProcess(userEvent.ProcessName);
        }
    }

    /// <summary>
    /// A project with no markup data, or a log with no qualifying clusters, gives a success with an
    /// empty list. Any exception thrown by the steps is returned as an error result instead of
    /// propagating.
    /// </summary>
    public IOperationResult<MarkupLogResult> MarkupLog()
    {
        var foundedProcesses = new List<UniversalRecorderProcess>();

        try
        {
            if (!_markupDataByProject.TryGetValue(_project.Id, out var markupProjectData))
            {
                return OperationResult.Success(new MarkupLogResult(foundedProcesses));
            }

            var eventClusters = FindClusterEvents(markupProjectData);

            if (eventClusters.Count != 0)
            {
                var processWithActions = FindProcessesWithActions(eventClusters, markupProjectData.Actions, _project);

                foundedProcesses.AddRange(FilterBySimilarity(processWithActions, markupProjectData.Actions));
            }

            return OperationResult.Success(new MarkupLogResult(foundedProcesses));
        }
        catch (Exception exception)
        {
            return OperationResult.Error<MarkupLogResult>(exception);
        }
    }

    /// <summary>
    /// Splits the log into clusters in a single pass. A cluster opens on an event that matches a
    /// ranked action, grows with further matches and with at most MaxGapEventsLength unmatched
    /// events in a row, and closes when it gets long enough or when the gap budget runs out.
    /// Capacity counts matching events only, while EventsCount counts every entry and stays equal
    /// to Events.Count, which the trimming relies on.
    /// </summary>
    private List<UniversalLogCluster> FindClusterEvents(MarkupByEventsAndActionsProjectData markupProjectData)
    {
        var currentEventInterval = 0;
        var trailingEvents = 0;
        var gapTransitions = 0;

        UniversalLogCluster? currentCluster = null;
        var foundedClusters = new List<UniversalLogCluster>();
        var rankedActions = markupProjectData.RankedActions;
        var previousProcess = string.Empty;

        foreach (var userEvent in _log.UserEvents)
        {
            // Events without a process name or control content never match and never open a
            // cluster, but an open cluster keeps them.
            if (string.IsNullOrEmpty(userEvent.ProcessName) || string.IsNullOrEmpty(userEvent.ControlContent))
            {
                if (currentCluster != null)
                {
                    currentCluster.EventsCount++;
                    currentCluster.Events.Add(userEvent);
                    // Inside a gap they count as trailing, so they are trimmed with the gap; right
                    // after a match they stay for good. They don't use up the gap budget.
                    if (currentEventInterval > 0)
                    {
                        trailingEvents++;
                    }
                }

                continue;
            }

            // Matching compares event type, normalized process name and normalized control content
            // only.
            var isContainsEvent = rankedActions.Any(a => EventEquals(a.Event, userEvent));

            if (isContainsEvent)
            {
                if (currentCluster == null)
                {
                    currentCluster = new UniversalLogCluster
                    {
                        StartEventTime = userEvent.EventTime,
                        EndEventTIme = userEvent.EventTime,
                        Capacity = 1,
                        EventsCount = 1,
                        TransitionSystemCount = 0,
                        RecorderMetadata = userEvent.MetadataId,
                        Events = [userEvent]
                    };
                }
                else
                {
                    // A transition is counted whenever the process differs from that of the
                    // previous non-empty event in the cluster.
                    if (TextProcessHelper.ProcessChanged(userEvent.ProcessName, previousProcess))
                    {
                        currentCluster.TransitionSystemCount += 1;
                    }

                    currentCluster.Capacity += 1;
                    currentCluster.EventsCount += 1;
                    currentCluster.EndEventTIme = userEvent.EventTime;
                    currentCluster.Events.Add(userEvent);

                    var isMaxEventsLengthAttained = currentCluster.Capacity >= _processSearchSettings.MaxEventsLength;
                    var isMaxDurationAttained = currentCluster.DurationSeconds >= _processSearchSettings.MaxDurationSeconds;
                    var isMinIntervalAttained = currentCluster.DurationSeconds >= _processSearchSettings.MinDurationSeconds;

                    // Closes as soon as the cluster is long enough by count or by time, but never
                    // before MinDurationSeconds. With MaxEventsLength 50 and MinDurationSeconds
                    // 60, a 50th match at 40 s keeps the cluster open; the next match at 65 s
                    // closes it with Capacity 51.
                    if ((isMaxEventsLengthAttained || isMaxDurationAttained) && isMinIntervalAttained)
                    {
                        foundedClusters.Add(currentCluster);
                        currentCluster = null;
                    }
                }

                // A match ends any gap, so the gap events before it become permanent members of
                // the cluster.
                currentEventInterval = 0;
                trailingEvents = 0;
                gapTransitions = 0;
                previousProcess = userEvent.ProcessName;

                continue;
            }

            // Unmatched events outside a cluster are ignored.
            if (currentCluster == null)
            {
                continue;
            }

            // Gap events are added on trial; trailingEvents and gapTransitions record them so they
            // can be taken back if no match follows.
            if (currentEventInterval < _processSearchSettings.MaxGapEventsLength)
            {
                currentEventInterval++;
                trailingEvents++;
                currentCluster.EventsCount++;
                currentCluster.Events.Add(userEvent);

                if (TextProcessHelper.ProcessChanged(userEvent.ProcessName, previousProcess))
                {
                    currentCluster.TransitionSystemCount += 1;
                    gapTransitions++;
                }

                previousProcess = userEvent.ProcessName;

                continue;
            }

            // The gap budget is spent. The event that overflowed it is dropped, not added, and the
            // cluster is kept only if it meets both minimums.
            if (currentCluster.Capacity >= _processSearchSettings.MinEventsLength &&
                currentCluster.DurationSeconds >= _processSearchSettings.MinDurationSeconds)
            {
                // Drops the entries from the first gap event since the last matching event on,
                // with their transitions. Three gap events on a 10-entry cluster leave 7.
                currentCluster.EventsCount = currentCluster.EventsCount - trailingEvents;
                currentCluster.Events.RemoveRange(currentCluster.EventsCount, trailingEvents);
                currentCluster.TransitionSystemCount -= gapTransitions;
                foundedClusters.Add(currentCluster);
            }

            // trailingEvents and gapTransitions are left as they are; the next matching event
            // resets them when it opens a cluster.
            currentCluster = null;
            currentEventInterval = 0;
        }

        // A cluster still open at the end of the log gets the same minimum checks and trimming.
        if (currentCluster != null &&
            currentCluster.Capacity >= _processSearchSettings.MinEventsLength &&
            currentCluster.DurationSeconds >= _processSearchSettings.MinDurationSeconds)
        {
            currentCluster.EventsCount = currentCluster.EventsCount - trailingEvents;
            currentCluster.Events.RemoveRange(currentCluster.EventsCount, trailingEvents);
            currentCluster.TransitionSystemCount -= gapTransitions;

            foundedClusters.Add(currentCluster);
        }

        // With ProcessNames set, a cluster survives if any of its events has one of those names,
        // compared case-insensitively.
        return _processSearchSettings.ProcessNames is { Length: > 0 }
            ? foundedClusters.Where(c => c.Events.Any(e =>
                _processSearchSettings.ProcessNames.Contains(e.ProcessName, StringComparer.InvariantCultureIgnoreCase))).ToList()
            : foundedClusters;
    }

    /// <summary>
    /// Scores each process by the share of project action names it contains, then drops low
    /// scorers.
    /// </summary>
    private List<UniversalRecorderProcess> FilterBySimilarity(List<UniversalRecorderProcess> processes,
        List<TaskRecorderProjectAction> projectActions)
    {
        var projectActionsCount = projectActions.Count;

        // Returns early with no project actions, which also avoids dividing by zero.
        if (projectActionsCount == 0)
        {
            return processes;
        }

        foreach (var process in processes)
        {
            // Only named actions matched from templates count, and repeated names count once.
            var distinctActionsCount = process.ProcessActions
                .Where(a => a is { IsNotMatchProjectAction: false, Name: not null })
                .Select(a => a.Name)
                .Distinct()
                .Count();

            if (distinctActionsCount > 0)
            {
                // Math.Round rounds halves to even: 3 of 4 actions gives 75, and 1 of 8 gives
                // 12.5, which becomes 12. A process with no matched names keeps the Probability it
                // already had.
                process.Probability = (int)Math.Round((double)distinctActionsCount / projectActionsCount * 100);
            }
        }

        // Processes made only of unmatched filler actions are always kept; the others need a
        // Probability of at least SimilarityThreshold.
        return processes.Where(p => p.ProcessActions.All(a => a.IsNotMatchProjectAction) ||
                                    !(p.Probability < _processSearchSettings.SimilarityThreshold)).ToList();
    }

    /// <summary>
    /// Turns each cluster into one process. Templates are matched against the cluster's event
    /// masks, and the matched actions are laid out in time order with filler actions for the events
    /// between them.
    /// </summary>
    private List<UniversalRecorderProcess> FindProcessesWithActions(List<UniversalLogCluster> foundedClusters,
        List<TaskRecorderProjectAction> projectActions, TaskRecorderProject project)
    {
        var processes = new List<UniversalRecorderProcess>();

        // Templates from all project actions are pooled, so a template is tied back to its action
        // only through ActionId.
        var templates = projectActions.SelectMany(x => x.Templates).ToList();

        foreach (var eventsCluster in foundedClusters)
        {
            // Masks and fresh Ids are built per cluster before any matching, because both are read
            // below.
            BuildEventMaskForEvents(eventsCluster);

            // Holds events covered by accepted actions in this cluster, so later searches cannot
            // start inside them.
            var usedEvents = new HashSet<Guid>();

            var processActions = new List<UniversalRecorderLogAction>();

            // DistinctBy keeps the first template with each Id. Earlier templates claim events
            // first.
            foreach (var template in templates.DistinctBy(x => x.Id))
            {
                // Every candidate start is added once tried, so each start is tried only once per
                // template and the while loop ends.
                var localChecked = new HashSet<Guid>();

                var isNotFound = false;

                while (!isNotFound)
                {
                    // A template with no events throws here, and MarkupLog returns that as an
                    // error.
                    var firstEventInTemplate = template.Events[0];

                    // Parameter parts of the template mask become lazy wildcards, and the result
                    // is used as a regex. IsMatch is unanchored, so the pattern may match anywhere
                    // inside an event mask.
                    var firstEventMask = TextProcessHelper.MaskParamRegex().Replace(firstEventInTemplate?.EventMask ?? "", @"<.*?>");

                    // Picks the first event in cluster order that is neither tried nor used. Only
                    // start events are filtered this way; the events after the start are compared
                    // by position alone.
                    var selectedEvent = eventsCluster.Events
                        .Where(x => !localChecked.Contains(x.Id) && !usedEvents.Contains(x.Id))
                        .FirstOrDefault(x => Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(x.EventMask ?? "", @" "), firstEventMask));

                    if (selectedEvent == null)
                    {
                        isNotFound = true;
                        continue;
                    }

                    localChecked.Add(selectedEvent.Id);

                    var isFoundedCluster = true;

                    var eventsCount = 0;

                    // Counts the cluster events the action spans, skipped ones included; it
                    // becomes the action's EventsCount.
                    var countSkipped = 0;

                    // Offset between template position and cluster position, which grows as
                    // optional gaps skip cluster events.
                    var eventsInEventsClusterSkipped = 0;

                    TaskRecordProjectTaskTemplateEvent? lastOptionalEvent = null;
                    GrayUserEvent? lastEventsClusterEvent = null;

                    // j advances one step per template position; eventsCount is the index into the
                    // template.
                    for (var j = eventsCluster.Events.IndexOf(selectedEvent); j < eventsCluster.Events.IndexOf(selectedEvent) + template.Events.Count; j++)
                    {
                        var templateEvent = template.Events.ElementAtOrDefault(eventsCount);

                        if (templateEvent == null)
                        {
                            isFoundedCluster = false;
                            localChecked.Add(selectedEvent.Id);
                            break;
                        }

                        // A run of optional template events is collapsed: eventsCount moves past
                        // them and templateEvent becomes the first required event after them.
                        if (templateEvent.IsOptional)
                        {
                            lastOptionalEvent = templateEvent;
                            for (var i = eventsCount; i < template.Events.Count; i++)
                            {
                                var next = template.Events.ElementAtOrDefault(i);
                                // The last template event ends the run even if it is optional, so
                                // the scan below always has a target.
                                if (next != null && next.IsOptional && i < template.Events.Count - 1)
                                {
                                    lastOptionalEvent = next;
                                    eventsCount++;
                                }
                                else
                                {
                                    templateEvent = next;
                                    break;
                                }
                            }
                        }

                        // Optional events are never matched themselves. They allow any number of
                        // cluster events to be skipped until one matches the next target event.
                        if (lastOptionalEvent != null)
                        {
                            var isEndOfLinesToRead = false;
                            var lastMatchedEvent = lastEventsClusterEvent;
                            var countSkippedBeforeScan = countSkipped;
                            for (var i = j; i < _log.UserEvents.Count; i++)
                            {
                                // The position comes from j plus the skip offset; i serves only as
                                // a loop bound.
                                var eventOfEventsCluster = eventsCluster.Events.ElementAtOrDefault(j + eventsInEventsClusterSkipped);

                                if (eventOfEventsCluster == null)
                                {
                                    isEndOfLinesToRead = true;
                                    break;
                                }

                                var optionalTemplateEventMask = TextProcessHelper.MaskParamRegex().Replace(templateEvent?.EventMask ?? "", @"<.*?>");

                                if (!Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(eventOfEventsCluster.EventMask, @" "),
                                        optionalTemplateEventMask))
                                {
                                    eventsInEventsClusterSkipped++;
                                    countSkipped++;
                                }
                                else
                                {
                                    lastEventsClusterEvent = eventOfEventsCluster;
                                    eventsCount++;
                                    countSkipped++;
                                    break;
                                }

                                // Reaching the cluster's last index without a match ends the scan
                                // as a failure.
                                if (i == eventsCluster.Events.Count - 1)
                                {
                                    lastEventsClusterEvent = null;
                                    isEndOfLinesToRead = true;
                                    break;
                                }
                            }

                            if (isEndOfLinesToRead)
                            {
                                // Only optional template events remain, so the action ends at the
                                // last matched cluster event.
                                if (templateEvent is { IsOptional: true } && lastMatchedEvent != null)
                                {
                                    lastEventsClusterEvent = lastMatchedEvent;
                                    countSkipped = countSkippedBeforeScan;
                                    break;
                                }
                                isFoundedCluster = false;
                                localChecked.Add(selectedEvent.Id);
                                break;
                            }
                            // A matched target ends the optional run, so the next step is checked
                            // as required.
                            lastOptionalEvent = null;
                        }
                        else
                        {
                            // A required event must match the very next cluster position, with no
                            // skipping.
                            var eventOfEventsCluster = eventsCluster.Events.ElementAtOrDefault(j + eventsInEventsClusterSkipped);

                            var actionMask = TextProcessHelper.MaskParamRegex().Replace(templateEvent?.EventMask ?? "", @"<.*?>");

                            if (eventOfEventsCluster == null ||
                                !Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(eventOfEventsCluster.EventMask, @" "), actionMask))
                            {
                                isFoundedCluster = false;
                                localChecked.Add(selectedEvent.Id);
                                break;
                            }

                            lastEventsClusterEvent = eventOfEventsCluster;

                            eventsCount++;

                            countSkipped++;
                        }

                        // Stops once every template event is consumed.
                        if (eventsCount >= template.Events.Count)
                        {
                            break;
                        }
                    }

                    // For template [A, optional B, C] on cluster A X Y C, A matches, X and Y are
                    // skipped, C matches, and the action covers four events from A to C.
                    if (isFoundedCluster && lastEventsClusterEvent != null)
                    {
                        processActions.Add(new UniversalRecorderLogAction
                        {
                            Name = projectActions.FirstOrDefault(a => a.Id == template.ActionId)?.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = selectedEvent.EventTime,
                            EndEventTime = lastEventsClusterEvent.EventTime,
                            EventsCount = countSkipped,
                        });

                        // The whole span from the start event to the last matched event,
                        // inclusive, is marked as used.
                        var indexOfEnd = eventsCluster.Events.IndexOf(selectedEvent);

                        var indexOfStart = eventsCluster.Events.IndexOf(lastEventsClusterEvent);

                        if (indexOfEnd != -1 && indexOfStart != -1)
                        {
                            usedEvents.AddRange(eventsCluster.Events.GetRange(indexOfEnd, indexOfStart - indexOfEnd + 1).Select(x => x.Id));
                        }
                    }
                }
            }
            // Counts distinct systems: an absolute URI counts by its host, so two pages on one
            // host count once, and any other process name counts as itself.
            var uniqueActionsCount = eventsCluster.Events
                .Select(e => e.ProcessName is not null && Uri.IsWellFormedUriString(e.ProcessName, UriKind.Absolute) &&
                             Uri.TryCreate(e.ProcessName, UriKind.Absolute, out var uri) ? uri.Host : e.ProcessName).Distinct().Count();

            var first = eventsCluster.Events.First();
            var last = eventsCluster.Events.Last();
            // Measured over the cluster after trimming.
            var duration = last.EventTime - first.EventTime;

            // The recorder is found through the metadata Id taken from the cluster's first event.
            var recorderId = _log.RecordMetadata
                .FirstOrDefault(m => m.Id == eventsCluster.RecorderMetadata)?.RecorderId;

            if (processActions.Count != 0)
            {
                // Sorted by start, so the filler actions can be placed between neighbours.
                var sortedActions = processActions.OrderBy(a => a.StartEventTime).ToList();

                var allEvents = eventsCluster.Events;

                var actions = new List<UniversalRecorderLogAction>();

                // Events before the first action become a filler action named after the project.
                var beforeFirstEvents = allEvents.TakeWhile(e => e.EventTime < sortedActions[0].StartEventTime).ToList();
                if (beforeFirstEvents.Count != 0)
                {
                    actions.Add(new UniversalRecorderLogAction
                    {
                        Name = project.Name,
                        SourceLogId = _log.SourceLogId,
                        StartEventTime = beforeFirstEvents.First().EventTime,
                        EndEventTime = beforeFirstEvents.Last().EventTime,
                        EventsCount = beforeFirstEvents.Count,
                        IsNotMatchProjectAction = true
                    });
                }

                for (var i = 0; i < sortedActions.Count - 1; i++)
                {
                    actions.Add(sortedActions[i]);

                    // Strict time bounds leave out events that share a timestamp with either
                    // neighbouring action.
                    var gapEvents = allEvents.Where(e =>
                            e.EventTime > sortedActions[i].EndEventTime &&
                            e.EventTime < sortedActions[i + 1].StartEventTime)
                        .ToList();

                    if (gapEvents.Count != 0)
                    {
                        actions.Add(new UniversalRecorderLogAction
                        {
                            Name = project.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = gapEvents.First().EventTime,
                            EndEventTime = gapEvents.Last().EventTime,
                            EventsCount = gapEvents.Count,
                            IsNotMatchProjectAction = true
                        });
                    }
                }

                actions.Add(sortedActions.Last());

                // Events up to the last action's end time are skipped, and the rest become a
                // trailing filler action.
                var afterLastEvents = allEvents.SkipWhile(e => e.EventTime <= sortedActions.Last().EndEventTime)
                    .ToList();
                if (afterLastEvents.Count != 0)
                {
                    actions.Add(new UniversalRecorderLogAction
                    {
                        Name = project.Name,
                        SourceLogId = _log.SourceLogId,
                        StartEventTime = afterLastEvents.First().EventTime,
                        EndEventTime = afterLastEvents.Last().EventTime,
                        EventsCount = afterLastEvents.Count,
                        IsNotMatchProjectAction = true
                    });
                }

                processes.Add(new UniversalRecorderProcess
                {
                    Name = project.Name,
                    UniversalLogId = _log.Id,
                    DurationInSeconds = (int)duration.TotalSeconds,
                    SystemsCount = uniqueActionsCount,
                    TransitionSystemCount = eventsCluster.TransitionSystemCount,
                    TaskRecorderId = recorderId,
                    TaskRecorderProjectId = project.Id,
                    ProcessActions = actions
                });
            }
            else
            {
                // With no template matched, the whole cluster becomes a single filler action.
                processes.Add(new UniversalRecorderProcess
                {
                    Name = project.Name,
                    UniversalLogId = _log.Id,
                    DurationInSeconds = (int)duration.TotalSeconds,
                    SystemsCount = uniqueActionsCount,
                    TransitionSystemCount = eventsCluster.TransitionSystemCount,
                    TaskRecorderId = recorderId,
                    TaskRecorderProjectId = project.Id,
                    ProcessActions = new List<UniversalRecorderLogAction>
                    {
                        new()
                        {
                            Name = project.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = first.EventTime,
                            EndEventTime = last.EventTime,
                            EventsCount = eventsCluster.EventsCount,
                            IsNotMatchProjectAction = true
                        }
                    }
                });
            }
        }

        return processes;
    }

    /// <summary>
    /// Gives each event a new Id and a mask of five angle-bracketed fields: event type, raw process
    /// name, window title, raw control type and raw control content. A field turned off in the
    /// settings is written as &lt;*&gt;.
    /// </summary>
    private void BuildEventMaskForEvents(UniversalLogCluster eventsCluster)
    {
        var maskConditions = _processSearchSettings.EventMask;

        foreach (var currentEvent in eventsCluster.Events)
        {
            // Ids are replaced on every call, so the sets in FindProcessesWithActions only hold
            // Ids from the current cluster.
            currentEvent.Id = Guid.NewGuid();

            var mask = new StringBuilder();

            mask.Append($"<{(maskConditions.EventType ? currentEvent.EventType.ToString() : "*")}>");
            mask.Append(", ");
            mask.Append($"<{(maskConditions.ProcessName ? currentEvent.ProcessNameRaw : "*")}>");
            mask.Append(", ");
            mask.Append($"<{(maskConditions.WindowTitle ? currentEvent.WindowTitle : "*")}>");
            mask.Append(", ");
            mask.Append($"<{(maskConditions.ControlType ? currentEvent.ControlTypeRaw : "*")}>");
            mask.Append(", ");
            mask.Append($"<{(maskConditions.ControlContent ? currentEvent.ControlContentRaw : "*")}>");

            currentEvent.EventMask = mask.ToString();
        }
    }

    /// <summary>
    /// Uses ordinal string equality on the normalized values; control type and window title play no
    /// part.
    /// </summary>
    private static bool EventEquals(GrayUserEvent event1, GrayUserEvent event2)
    {
        return event1.EventType == event2.EventType &&
               event1.ProcessName == event2.ProcessName &&
               event1.ControlContent == event2.ControlContent;
    }
}
