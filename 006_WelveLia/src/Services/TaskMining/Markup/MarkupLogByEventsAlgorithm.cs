/*
 * Splits a recorded user-event log into clusters of events that match a project's ranked actions
 * and turns each kept cluster into one recorder process. PrepareLogForMarkup rewrites the event
 * fields in place. MarkupLog then compares those same fields, so calling it first changes which
 * events match. MarkupLog scans the events once, extending an open cluster with matching events
 * and with a limited run of non-matching ones. It closes the cluster when the gap runs out, when
 * the size limit is reached, or when the log ends. Kept clusters are projected into
 * UniversalRecorderProcess objects carrying duration, system and transition counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Helpers.TaskMining;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.TaskMining.Markup;

public sealed class MarkupLogByEventsAlgorithm : ILogMarkupAlgorithm
{
    private readonly TaskRecorderProject _project;
    private readonly GrayLog _log;
    /// <summary>
    /// Per-project settings keyed by project id; a project without an entry yields no processes.
    /// </summary>
    private readonly Dictionary<Guid, MarkupByEventsProjectData> _markupDataByProject;

    public MarkupLogByEventsAlgorithm(
        TaskRecorderProject project,
        GrayLog log,
        Dictionary<Guid, MarkupByEventsProjectData> markupDataByProject)
    {
        _project = project;
        _log = log;
        _markupDataByProject = markupDataByProject;
    }

    /// <summary>
    /// Normalizes control content, control type and process name of every event in place, so later
    /// equality checks see normalized values.
    /// </summary>
    public void PrepareLogForMarkup()
    {
        foreach (var userEvent in _log.UserEvents)
        {
            userEvent.ControlContent = TextProcessHelper.NormalizeText(userEvent.ControlContent);
            userEvent.ControlType = TextProcessHelper.NormalizeText(userEvent.ControlType);
            userEvent.ProcessName = TextProcessHelper.NormalizeProcess(userEvent.ProcessName);
        }
    }

    /// <summary>
    /// Returns a success result with the processes found, or an error result wrapping any exception
    /// thrown during the scan or projection.
    /// </summary>
    public IOperationResult<MarkupLogResult> MarkupLog()
    {
        var processes = new List<UniversalRecorderProcess>();
        try
        {
            if (!_markupDataByProject.TryGetValue(_project.Id, out var projectData))
            {
                return OperationResult.Success(new MarkupLogResult(processes));
            }

            var rankedActions = projectData.RankedActions;

            var markupByEventsClusters = new List<UniversalLogCluster>();
            // Gap counts non-matching events since the last match. Trailing counts every event
            // appended after the first gap event, including ones with empty fields. GapTransitions
            // counts process changes inside the gap. All three are reset on each match so a closed
            // cluster can drop its tail.
            var gap = 0;
            var trailing = 0;
            var gapTransitions = 0;
            UniversalLogCluster clusterInProcess = null;
            var previousProcessName = string.Empty;
            foreach (var userEvent in _log.UserEvents)
            {
                // Events without a process name or control content never start or break a cluster;
                // they are only appended to an open one. They do not update previousProcessName.
                if (string.IsNullOrEmpty(userEvent.ProcessName) || string.IsNullOrEmpty(userEvent.ControlContent))
                {
                    if (clusterInProcess != null)
                    {
                        clusterInProcess.EventsCount++;
                        clusterInProcess.Events.Add(userEvent);
                        // An empty-field event is counted in trailing only once a gap has begun,
                        // so it is trimmed with the gap but kept when it sits between two matches.
                        if (gap > 0)
                        {
                            trailing++;
                        }
                    }
                }
                else if (rankedActions.Any(a => EventEquals(a.Event, userEvent)))
                {
                    // Capacity counts only matched events, while EventsCount also includes gap and
                    // empty-field events.
                    if (clusterInProcess == null)
                    {
                        clusterInProcess = new UniversalLogCluster
                        {
                            StartEventTime = userEvent.EventTime,
                            EndEventTIme = userEvent.EventTime,
                            Capacity = 1,
                            EventsCount = 1,
                            TransitionSystemCount = 0,
                            RecorderMetadata = userEvent.MetadataId,
                            Events = new List<GrayUserEvent> { userEvent }
                        };
                    }
                    else
                    {
                        // A transition is counted whenever the process differs from the last
                        // non-empty event's process, including changes that happened across the
                        // gap.
                        if (TextProcessHelper.ProcessChanged(userEvent.ProcessName, previousProcessName))
                        {
                            clusterInProcess.TransitionSystemCount += 1;
                        }

                        clusterInProcess.Capacity += 1;
                        clusterInProcess.EventsCount += 1;
                        clusterInProcess.EndEventTIme = userEvent.EventTime;
                        clusterInProcess.Events.Add(userEvent);

                        // The size limit is checked only when extending, so a fresh cluster is
                        // never closed at capacity 1 even if MaxClusterSize is 1.
                        if (clusterInProcess.Capacity >= projectData.MaxClusterSize)
                        {
                            markupByEventsClusters.Add(clusterInProcess);
                            clusterInProcess = null;
                        }
                    }

                    gap = 0;
                    trailing = 0;
                    gapTransitions = 0;
                    previousProcessName = userEvent.ProcessName;
                }
                else if (clusterInProcess != null)
                {
                    // For example, with MaxGap 2 the first two non-matching events after a match
                    // are appended, and the third closes the cluster. That third event is then
                    // dropped rather than added anywhere.
                    if (gap < projectData.MaxGap)
                    {
                        gap++;
                        trailing++;
                        clusterInProcess.EventsCount++;
                        clusterInProcess.Events.Add(userEvent);
                        if (TextProcessHelper.ProcessChanged(userEvent.ProcessName, previousProcessName))
                        {
                            clusterInProcess.TransitionSystemCount += 1;
                            gapTransitions++;
                        }

                        previousProcessName = userEvent.ProcessName;
                    }
                    else
                    {
                        if (clusterInProcess.Capacity >= projectData.MinClusterSize)
                        {
                            // Trailing events are always the last ones in Events, so RemoveRange
                            // at the reduced count strips exactly the gap tail. Example: A, B
                            // matched, then x, y gap events: EventsCount 4 minus trailing 2 gives
                            // 2, and RemoveRange(2, 2) removes x and y.
                            clusterInProcess.EventsCount -= trailing;
                            clusterInProcess.Events.RemoveRange(clusterInProcess.EventsCount, trailing);
                            clusterInProcess.TransitionSystemCount -= gapTransitions;
                            markupByEventsClusters.Add(clusterInProcess);
                            clusterInProcess = null;
                        }
                        else
                        {
                            // Clusters with fewer matched events than MinClusterSize are discarded
                            // together with their events.
                            clusterInProcess = null;
                        }
                    }
                }
            }

            // A cluster still open at the end of the log gets the same trimming and minimum-size
            // check as one closed by the gap limit.
            if (clusterInProcess is not null && clusterInProcess.Capacity >= projectData.MinClusterSize)
            {
                clusterInProcess.EventsCount -= trailing;
                clusterInProcess.Events.RemoveRange(clusterInProcess.EventsCount, trailing);
                clusterInProcess.TransitionSystemCount -= gapTransitions;
                markupByEventsClusters.Add(clusterInProcess);
            }

            // Duration runs from the first to the last matched event and is truncated to whole
            // seconds. SystemsCount treats an absolute URI process name as its host, so two pages
            // on one host count as one system. TaskRecorderId is null when no metadata entry
            // matches the cluster's first event.
            processes.AddRange(
                markupByEventsClusters.Select(c => new UniversalRecorderProcess
                {
                    Name = _project.Name,
                    UniversalLogId = _log.Id,
                    DurationInSeconds = (int)(c.EndEventTIme - c.StartEventTime).TotalSeconds,
                    SystemsCount = c.Events.Select(e => Uri.IsWellFormedUriString(e.ProcessName, UriKind.Absolute)
                        && Uri.TryCreate(e.ProcessName, UriKind.Absolute, out var uri)
                            ? uri.Host
                            : e.ProcessName).Distinct().Count(),
                    TransitionSystemCount = c.TransitionSystemCount,
                    TaskRecorderId = _log.RecordMetadata.FirstOrDefault(m => m.Id == c.RecorderMetadata)?.RecorderId,
                    TaskRecorderProjectId = _project.Id,
                    ProcessActions = new List<UniversalRecorderLogAction>
                    {
                        new()
                        {
                            // Each process holds a single action spanning the whole cluster, with
                            // the trimmed event count.
                            Name = _project.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = c.StartEventTime,
                            EndEventTime = c.EndEventTIme,
                            EventsCount = c.EventsCount
                        }
                    }
                }));

            return OperationResult.Success(new MarkupLogResult(processes));
        }
        catch (Exception exc)
        {
            return OperationResult.Error<MarkupLogResult>(exc);
        }
    }

    /// <summary>
    /// Matches on event type, process name and control content using ordinal string equality;
    /// control type and timing are ignored.
    /// </summary>
    private static bool EventEquals(GrayUserEvent event1, GrayUserEvent event2)
    {
        return event1.EventType == event2.EventType
            && event1.ProcessName == event2.ProcessName
            && event1.ControlContent == event2.ControlContent;
    }

    /// <summary>
    /// Builds the same projection as the one inline in MarkupLog for a single cluster.
    /// </summary>
    private UniversalRecorderProcess MarkupProcess(UniversalLogCluster c)
    {
        return new UniversalRecorderProcess
        {
            Name = _project.Name,
            UniversalLogId = _log.Id,
            DurationInSeconds = (int)(c.EndEventTIme - c.StartEventTime).TotalSeconds,
            SystemsCount = c.Events.Select(e => Uri.IsWellFormedUriString(e.ProcessName, UriKind.Absolute)
                            && Uri.TryCreate(e.ProcessName, UriKind.Absolute, out var uri)
                                ? uri.Host
                                : e.ProcessName).Distinct().Count(),
            TransitionSystemCount = c.TransitionSystemCount,
            TaskRecorderId = _log.RecordMetadata.FirstOrDefault(m => m.Id == c.RecorderMetadata)?.RecorderId,
            TaskRecorderProjectId = _project.Id,
            ProcessActions = new List<UniversalRecorderLogAction>
                    {
                        new()
                        {
                            Name = _project.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = c.StartEventTime,
                            EndEventTime = c.EndEventTIme,
                            EventsCount = c.EventsCount
                        }
                    }
        };
    }
}
