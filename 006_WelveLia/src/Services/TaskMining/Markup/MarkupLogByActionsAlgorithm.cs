/*
 * Finds occurrences of a project's action templates in a recorded user-event log and groups the
 * found actions into processes. PrepareLogForMarkup must run first: it gives every log event a
 * fresh Id and builds the text mask that MarkupLog matches against template masks turned into
 * regexes. MarkupLog walks each distinct template, repeatedly anchoring on the earliest unused log
 * event that matches the template's first event, then follows the remaining template events
 * forward, letting optional events and skipped log events pass. Each complete match becomes an
 * action, and its log span is marked used so that later searches cannot start inside it. The
 * actions are then sorted by start time and clustered into processes within a time window derived
 * from the project's average log duration, and any exception is returned as an error result.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Helpers.TaskMining;
using WelveLia.Services.TaskMining.Markup;
using IOResult = WelveLia.Shared.Operations.IOperationResult<WelveLia.Services.TaskMining.Markup.MarkupLogResult>;
using System.Text;
using System.Text.RegularExpressions;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.TaskMining.Markup;

/// <summary>
/// Алгоритм разметки лога действиями.
/// </summary>
public sealed class MarkupLogByActionsAlgorithm : ILogMarkupAlgorithm
{
    private readonly GrayLog _log;
    private readonly TaskRecorderProject _project;
    private readonly ProcessSearchSettings _processSearchSettings;
    /// <summary>
    /// Keyed by project Id; MarkupLog looks up _project.Id here.
    /// </summary>
    private readonly Dictionary<Guid, MarkupByActionProjectData> _markupDataByProject;

    /// <summary>
    /// Конструктор алгоритма разметки лога действиями.
    /// </summary>
    public MarkupLogByActionsAlgorithm(
        TaskRecorderProject project,
        GrayLog log, 
        ProcessSearchSettings processSearchSettings, 
        Dictionary<Guid, MarkupByActionProjectData> markupDataByProject)
    {
        _project = project;
        _log = log;
        _processSearchSettings = processSearchSettings;
        _markupDataByProject = markupDataByProject;
    }

    /// <summary>
    /// Подготавливает лог к алгоритму разметки.
    /// </summary>
    public void PrepareLogForMarkup()
    {
        // Each flag decides whether the matching event field is written into the mask or replaced
        // by "*".
        var eventMaskSettings = _processSearchSettings.EventMask;

        foreach (var userEvent in _log.UserEvents)
        {
            // Ids are regenerated on every call, and MarkupLog tracks checked and used events by
            // Id, so this must run before MarkupLog; calling it again discards the earlier Ids.
            userEvent.Id = Guid.NewGuid();
            var maskBuilder = new StringBuilder();

            // Example: with every flag on except WindowTitle, an event of type X in process P with
            // control type C and content T yields "<X>, <P>, <*>, <C>, <T>".
            maskBuilder.Append($"<{(eventMaskSettings.EventType ? userEvent.EventType.ToString() : "*")}>");
            maskBuilder.Append(", ");
            maskBuilder.Append($"<{(eventMaskSettings.ProcessName ? userEvent.ProcessName : "*")}>");
            maskBuilder.Append(", ");
            maskBuilder.Append($"<{(eventMaskSettings.WindowTitle ? userEvent.WindowTitle : "*")}>");
            maskBuilder.Append(", ");
            maskBuilder.Append($"<{(eventMaskSettings.ControlType ? userEvent.ControlType : "*")}>");
            maskBuilder.Append(", ");
            maskBuilder.Append($"<{(eventMaskSettings.ControlContent ? userEvent.ControlContent : "*")}>");

            userEvent.EventMask = maskBuilder.ToString();
        }
    }

    /// <summary>
    /// Выполняет алгоритм разметки лога.
    /// </summary>
    public IOResult MarkupLog()
    {
        var processes = new List<UniversalRecorderProcess>();

        try
        {
            // A project with no markup data is not an error: the result is a success with an empty
            // process list.
            if (!_markupDataByProject.TryGetValue(_project.Id, out var markupData))
            {
                return OperationResult.Success(new MarkupLogResult(processes));
            }

            var projectActions = markupData.Actions;

            // Templates from all actions are flattened, and DistinctBy below keeps the first
            // template per Id, so a template shared by several actions is scanned once; its
            // ActionId later picks the action name.
            var templates = projectActions
                .SelectMany(x => x.Templates)
                .ToList();

            // Множество id использованных событий.
            var usedEvents = new HashSet<Guid>();

            // Список найденных действий, формируем при разметке.
            var markedActions = new List<UniversalRecorderLogAction>();

            // Перебор шаблонов действий.
            foreach (var template in templates.DistinctBy(x => x.Id))
            {
                // условие while
                var templateLoopEnd = false;

                // события лога, уже проверенные как стартовые для текущего шаблона
                var localChecked = new HashSet<Guid>();

                // цикл проверок до первого найденного за текущий шаблон события
                while (!templateLoopEnd)
                {
                    // первое событие шаблона действия
                    var templateFirstEvent = template.Events[0];
                    // Every MaskParamRegex match in the template mask becomes the lazy wildcard
                    // "<.*?>", and Regex.IsMatch is unanchored, so a log mask only needs to
                    // contain a matching substring. An empty Events list throws here, and the
                    // whole call returns an error result.
                    var firstEventMask = TextProcessHelper.MaskParamRegex().Replace(templateFirstEvent.EventMask, "<.*?>");

                    // Находим первое событие в логе, в котором совпадает маска первого события шаблона действия.
                    var stepAction = _log.UserEvents
                        .Where(x => !localChecked.Contains(x.Id) && !usedEvents.Contains(x.Id))
                        .Where(x =>
                        Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(x.EventMask ?? "", " "), firstEventMask ?? ""))
                        .FirstOrDefault();

                    // Если стартовое событие не найдено, то переходим к следующему шаблону действий.
                    if (stepAction == null)
                    {
                        // continue re-checks the while condition, so this ends the search for this
                        // template.
                        templateLoopEnd = true;
                        continue;
                    }

                    // The candidate is excluded from later searches for this template whether or
                    // not the match succeeds, so each pass tries the next unchecked start, and the
                    // while loop ends once none is left.
                    localChecked.Add(stepAction.Id);

                    // Флаг, true - выявлена последовательность событий, false - нет.
                    var eventsSquence = true;

                    // Счетчик, для итерации шаблона действия.
                    int userEventsCounter = 0;

                    // Счётчик, для итерации событий лога.
                    int logEventsCounter = 0;

                    // Подсчет общего числа событий находящихся внутри действия.
                    int actionEventsCounter = 0;

                    // optional holds the last optional template event in the run currently being
                    // passed over.
                    TaskRecordProjectTaskTemplateEvent? optional = null;
                    // Holds the most recently matched log event; it becomes the action's end
                    // event.
                    GrayUserEvent? optionalUserEvent = null;

                    // The bound allows one pass per template event. The log position actually read
                    // is iStepLogAction + logEventsCounter, where logEventsCounter counts the log
                    // events skipped while scanning after optional template events.
                    for (int iStepLogAction = _log.UserEvents.IndexOf(stepAction);
                            iStepLogAction < _log.UserEvents.IndexOf(stepAction) + template.Events.Count;
                                                                            iStepLogAction++)
                    {
                        // актуальное событие шаблона(последнее с учетом пропусков необязательных)
                        var templateEvent = template.Events.ElementAtOrDefault(userEventsCounter);

                        // Running past the template's end fails the candidate.
                        if (templateEvent == null)
                        {
                            eventsSquence = false;
                            localChecked.Add(stepAction.Id);
                            break;
                        }

                        // Example: for template [A, B?, C?, D] at index 1, optional ends as C?,
                        // userEventsCounter becomes 3 and templateEvent becomes D. If the optional
                        // run reaches the last event, that last event itself becomes
                        // templateEvent.
                        if (templateEvent.IsOptional)
                        {
                            // если нашлись необязательные
                            optional = templateEvent;

                            // проверка случая когда в шаблоне два подряд необязательных события
                            for (int iOptional = userEventsCounter; iOptional < template.Events.Count; iOptional++)
                            {
                                var nextTemplateEvent = template.Events.ElementAtOrDefault(iOptional);

                                // если следующее событие шаблона необязательное и не последнее
                                if (nextTemplateEvent != null && nextTemplateEvent.IsOptional && iOptional < template.Events.Count - 1)
                                {
                                    // запоминаем его(для проверки будущих оставшихся событий после учета текущего необязательного)
                                    optional = nextTemplateEvent;

                                    userEventsCounter++;
                                    continue;
                                }

                                templateEvent = nextTemplateEvent;
                                break;
                            }
                        }

                        // With an optional run pending, the next template event is searched for
                        // from the current log position onward, and non-matching log events are
                        // skipped instead of failing at the first mismatch.
                        if (optional != null)
                        {
                            // флаг того что события лога закончились, но не закончились события шаблона
                            var logOver = false;
                            // These are saved so that, if the scan runs off the end of the log,
                            // the action can fall back to the last event matched before this scan
                            // and to its event count at that point.
                            var lastMatchedUserEvent = optionalUserEvent;
                            var actionEventsBeforeScan = actionEventsCounter;
                            for (int iUserEvent = iStepLogAction; iUserEvent < _log.UserEvents.Count; iUserEvent++)
                            {
                                // The event is read at iStepLogAction + logEventsCounter, not at
                                // iUserEvent; iUserEvent only bounds the scan.
                                var userEvent = _log.UserEvents.ElementAtOrDefault(iStepLogAction + logEventsCounter);
                                if (userEvent == null)
                                {
                                    logOver = true;
                                    break;
                                }
                                var userEventMask = TextProcessHelper.MaskParamRegex().Replace(templateEvent.EventMask, "<.*?>");
                                if (templateEvent?.EventMask != null &&
                                    Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(userEvent.EventMask, " "),
                                    userEventMask))
                                {
                                    // Skipped events and the matched one are all counted, so
                                    // EventsCount includes log events that matched no template
                                    // event.
                                    optionalUserEvent = userEvent;
                                    userEventsCounter++;
                                    actionEventsCounter++;
                                    break;
                                }

                                logEventsCounter++;
                                actionEventsCounter++;

                                // пропустили все события лога
                                if (iUserEvent == _log.UserEvents.Count - 1)
                                {
                                    optionalUserEvent = null;
                                    logOver = true;
                                    break;
                                }
                            }
                            // Example: for [A, B, C?] with A and B matched and no C? before the
                            // log ends, the action ends at B with EventsCount 2.
                            if (logOver)
                            {
                                // Only optional template events remain, so the action ends at the
                                // last matched log event.
                                if (templateEvent.IsOptional && lastMatchedUserEvent != null)
                                {
                                    optionalUserEvent = lastMatchedUserEvent;
                                    actionEventsCounter = actionEventsBeforeScan;
                                    break;
                                }
                                // A required event was never found, so the candidate fails.
                                eventsSquence = false;
                                localChecked.Add(stepAction.Id);
                                break;
                            }
                            // Clearing optional makes the next template event use the strict
                            // adjacent match, unless that event is optional too.
                            optional = null;
                        }
                        else
                        {
                            // A required event must match the very next log position; any gap
                            // fails the candidate.
                            var logEvent = _log.UserEvents.ElementAtOrDefault(iStepLogAction + logEventsCounter);
                            var regex = TextProcessHelper.MaskParamRegex().Replace(templateEvent.EventMask, "<.*?>");
                            if (logEvent == null
                                ||
                                !Regex.IsMatch(TextProcessHelper.SpacesRegex().Replace(logEvent.EventMask ?? "", " "), regex ?? ""))
                            {
                                eventsSquence = false;
                                localChecked.Add(stepAction.Id);
                                break;
                            }
                            optionalUserEvent = logEvent;
                            userEventsCounter++;
                            actionEventsCounter++;
                        }

                        // шаблон закончился, есть ли последовательность и проверяем пропущены ли необязательные события
                        if (userEventsCounter >= template.Events.Count)
                        {
                            // Every template event has been consumed, so the action is complete.
                            break;
                        }
                    }

                    // анализ последовательности
                    if (eventsSquence && optionalUserEvent != null)
                    {
                        // условия добавления действия в список
                        markedActions.Add(new UniversalRecorderLogAction()
                        {
                            Name = projectActions.FirstOrDefault(a => a.Id == template.ActionId)?.Name,
                            SourceLogId = _log.SourceLogId,
                            StartEventTime = stepAction.EventTime,
                            EndEventTime = optionalUserEvent.EventTime,
                            EventsCount = actionEventsCounter
                        });

                        // Example: a start at index 3 and an end at index 6 give GetRange(3, 4),
                        // which marks four events, skipped ones included, as used, so no later
                        // search picks any of them as a start event.
                        var usedEventIndex = _log.UserEvents.IndexOf(stepAction);
                        var usedEventsEndIndex = _log.UserEvents.IndexOf(optionalUserEvent);
                        if (usedEventIndex != -1 && usedEventsEndIndex != -1)
                        {
                            usedEvents.AddRange(
                                _log.UserEvents.GetRange(usedEventIndex, usedEventsEndIndex - usedEventIndex + 1).Select(x => x.Id));
                        }

                        optionalUserEvent = null;
                    }
                }
            }

            // No action matched any template, so the result is an empty success.
            if (markedActions.Count == 0)
            {
                return OperationResult.Success(new MarkupLogResult(processes));
            }

            // The grouping below relies on ascending start times: its inner scan stops at the
            // first action outside the window.
            markedActions = markedActions
                .OrderBy(x => x.StartEventTime)
                .ToList();

            // Example: AverageDurationLog 120 over 4 actions gives 30 and a threshold of 120,
            // compared with start gaps in seconds. Count cannot be zero here, because zero actions
            // give no templates and return above.
            var averageDurationOfAction = markupData.AverageDurationLog / projectActions.Count;
            var thresholdSeconds = averageDurationOfAction * 4;

            var allowedActionNames = projectActions.Select(a => a.Name).ToHashSet();
            // Indices of markedActions already placed in a process; each action joins at most one
            // process.
            var processedIndices = new HashSet<int>();

            for (int i = 0; i < markedActions.Count; i++)
            {
                if (processedIndices.Contains(i)) continue;

                var startAction = markedActions[i];
                var startActionTime = startAction.StartEventTime;

                var processActions = new List<UniversalRecorderLogAction>();
                var usedIndicesInGroup = new HashSet<int>();
                var usedActionNamesInProcess = new HashSet<string>();

                // The window is measured from the group's first action. Only one action per name
                // joins, so later same-named actions in the window stay free for later groups.
                // Example: with threshold 120 and starts at 0s, 50s and 130s, the scan stops at
                // 130s.
                for (int j = i; j < markedActions.Count; j++)
                {
                    if (processedIndices.Contains(j)) continue;

                    var currentAction = markedActions[j];
                    var timeDifference = (currentAction.StartEventTime - startActionTime).TotalSeconds;

                    if (timeDifference > thresholdSeconds)
                        break;

                    if (allowedActionNames.Contains(currentAction.Name) && !usedActionNamesInProcess.Contains(currentAction.Name))
                    {
                        processActions.Add(currentAction);
                        usedIndicesInGroup.Add(j);
                        usedActionNamesInProcess.Add(currentAction.Name);
                    }
                }

                // Only the first metadata entry supplies the recorder Id; if there is none, no
                // process is added and nothing is marked processed, so the result is empty.
                var recordMetadata = _log.RecordMetadata.FirstOrDefault();
                if (recordMetadata != null)
                {
                    // The duration is the sum of each action's own span, not first start to last
                    // end, so gaps between actions are excluded; the int cast truncates fractions,
                    // and a group with no allowed actions yields a process with duration 0.
                    var totalDurationSeconds = processActions.Sum(x => (x.EndEventTime - x.StartEventTime).TotalSeconds);

                    processes.Add(new UniversalRecorderProcess()
                    {
                        Name = _project.Name,
                        UniversalLogId = _log.Id,
                        DurationInSeconds = (int)totalDurationSeconds,
                        SourceLogId = _log.SourceLogId,
                        TaskRecorderId = recordMetadata.RecorderId,
                        TaskRecorderProjectId = _project.Id,
                        ProcessActions = processActions
                    });

                    // Only indices actually added to this group are marked; skipped duplicates and
                    // disallowed actions in the window remain and can start their own groups.
                    processedIndices.AddRange(usedIndicesInGroup);
                }
            }
            
            return OperationResult.Success(new MarkupLogResult(processes));
        }
        catch (Exception ex)
        {
            // Any exception, including an empty template event list, becomes an error result, and
            // the processes collected so far are discarded.
            return OperationResult.Error<MarkupLogResult>(ex);
        }
    }
}
