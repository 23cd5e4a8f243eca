/*
 * Matches recorded task-recorder log nodes against action templates to produce action markups,
 * turns event masks into regex patterns, checks action catalogs for auto-classification, and finds
 * or cancels queued markup jobs. MarkupTasksInLog walks each template over the log. It either
 * compares Info, Type and TargetName exactly or regex-matches normalized event masks, and it
 * collects one CreateProjectActionModel per matched run. Masks on both sides are normalized with
 * the shared SpacesRegex, so whitespace runs compare as single spaces. The catalog helpers check
 * read access and the row limit through the data-set facade before reading action names, and the
 * markup-job helpers filter Hangfire jobs in the task-mining queue by method name and project
 * argument.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NReco.Csv;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Constants;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Infrastructure;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Log = WelveLia.Domain.TaskRecorder.Entities.TaskRecorderProjectLog;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
    {
        /// <summary>
        /// For every distinct template, repeatedly picks the next unchecked log node that matches
        /// the template's first event and tries to match the whole template from there, so one
        /// template can yield several markups. The loop for a template ends only when no unchecked
        /// start node remains. checkedForStartNodes is replaced with a fresh list per template, so
        /// after the call the caller's variable holds the list built for the last template.
        /// </summary>
        public List<CreateProjectActionModel> MarkupTasksInLog<TNode, TEvent>(ITaskRecorderLog<TNode, TEvent> log, TaskRecorderProjectAction action, List<TaskRecorderProjectActionTemplate> templates,
            List<TaskRecorderProjectAction> actionsList, ref List<Guid> checkedForStartNodes ) where TNode : ITaskRecorderLogNode
            where TEvent : ITaskRecorderLogEvent
        {
            var newTemplateActiosList = new List<CreateProjectActionModel>();
            var allLogNodesList = log.Nodes.ToList();

            // DistinctBy keeps the first template per Id, so a template repeated in the input is
            // matched only once.
            foreach (var template in templates.DistinctBy(x => x.Id).ToList())
            {
                var actionIsFound = false;
                // Resetting here lets every template consider all start nodes again. Each attempt
                // below adds the start node's EventId, which moves the search forward and ends the
                // while loop.
                checkedForStartNodes = new List<Guid>();
                while (!actionIsFound)
                {
                    // current action was changed(should be new action)
                    if(action?.Id != template.ActionId)
                        action = actionsList.FirstOrDefault(x => x.Id == template.ActionId);
                    TNode startNode;
                    var firstEvent = template.Events[0];
                    // A ref parameter cannot be captured in a lambda, so the current list is
                    // copied into a local for the Where filters below.
                    var localChecked = checkedForStartNodes;
                    // With no mask on the first template event, the start node must equal it
                    // exactly on Info, Type and TargetName. Otherwise the node's mask, with
                    // whitespace runs collapsed, must match the template mask used as a regex
                    // pattern.
                    if (string.IsNullOrEmpty(firstEvent.EventMask))
                    {
                        startNode = allLogNodesList.Where(x => x.EventId != null && !localChecked.Contains(x.EventId.Value)).FirstOrDefault(x =>
                           x.Event.Info == firstEvent.Info &&
                           x.Event.Type == firstEvent.Type &&
                           x.Event.TargetName == firstEvent.TargetName &&
                           x.NodeType == LogNodeType.TaskRecorderEvent);
                    }
                    else
                    {
                        startNode = allLogNodesList.Where(x => x.EventId != null && !localChecked.Contains(x.EventId.Value)).FirstOrDefault(x =>
                           x.Event.EventMask != null &&
                           Regex.IsMatch(SpacesRegex().Replace(x.Event.EventMask, " "), firstEvent.EventMask) &&
                           x.NodeType == LogNodeType.TaskRecorderEvent);
                    }
                    // No unchecked start node is left for this template, so the flag ends the
                    // while loop and continue skips the matching code.
                    if (startNode == null)
                    {
                        actionIsFound = true;
                        continue;
                    }
                    // Marking the start event as checked before matching means the next iteration
                    // looks for another candidate whether or not this attempt succeeds.
                    checkedForStartNodes.Add(startNode.EventId.Value);
                    if (string.IsNullOrEmpty(firstEvent.EventMask))
                    {
                        var mask = true;
                        var index = 0;
                        // Exact mode compares template.Events.Count consecutive nodes from the
                        // start, one node per template event, with no skipping of hidden or extra
                        // nodes. Example: a start at index 5 with three template events checks
                        // nodes 5, 6 and 7.
                        for (int i = allLogNodesList.IndexOf(startNode); i < allLogNodesList.IndexOf(startNode) + template.Events.Count; i++)
                        {
                            var node = allLogNodesList.ElementAtOrDefault(i);
                            var templateEvent = template.Events.ElementAtOrDefault(index);

                            // Running past the end of the log gives a null node and counts as a
                            // mismatch, so the ElementAt call for EndTaskNodeId below is only
                            // reached with an index inside the list.
                            if (node == null || templateEvent == null || node.NodeType != LogNodeType.TaskRecorderEvent || node.Event.Type != templateEvent.Type || node.Event.Info != templateEvent.Info ||
                                node.Event.TargetName != templateEvent.TargetName)
                            {
                                mask = false;
                                checkedForStartNodes.Add(startNode.Id);
                                break;
                            }
                            index++;
                        }
                        if (mask)
                        {
                            // EndTaskNodeId is the last node of the matched run; in the example
                            // above it is the node at index 7.
                            newTemplateActiosList.Add(new CreateProjectActionModel
                            {
                                TaskRecordProjectLogId = log.Id,
                                StartTaskNodeId = startNode.Id,
                                EndTaskNodeId = allLogNodesList.ElementAt(allLogNodesList.IndexOf(startNode) + template.Events.Count - 1)?.Id,
                                ExistActionTemplateId = template.Id,
                                ExistActionId = template.ActionId
                            });
                        }
                    }
                    else
                    {
                        // Mask mode walks the log with i as the step counter and
                        // removedEventsCount as an extra offset for skipped nodes, so the node
                        // under test is always at i + removedEventsCount. templateEventIndex
                        // advances separately, because an optional template event consumes no log
                        // node of its own.
                        bool isFound = true;
                        int templateEventIndex = 0;
                        int removedEventsCount = 0;
                        bool wasOptional = false;
                        TaskRecordProjectTaskTemplateEvent templateEvent = null;
                        TNode resultNode = default;
                        List<Guid> tempEvents = new();

                        for (int i = allLogNodesList.IndexOf(startNode); i < allLogNodesList.IndexOf(startNode) + template.Events.Count; i++)
                        {
                            // Hidden events are skipped by growing the offset and undoing the
                            // loop's i++, so they neither use up a step nor break a match.
                            if (i + removedEventsCount < allLogNodesList.Count && allLogNodesList[i + removedEventsCount].Event != null)
                            {
                                if(allLogNodesList[i + removedEventsCount].Event.IsHidden)
                                {
                                    removedEventsCount++;
                                    i--;
                                    continue;
                                }
                            }

                            // After an optional run, templateEventIndex sits one past the required
                            // event that followed it, so the event two positions back is the run's
                            // last optional. In that case the required branch below tolerates
                            // extra nodes instead of failing.
                            wasOptional = template.Events.ElementAtOrDefault(templateEventIndex - 2)?.IsOptional ?? false;
                            var templateEventCurrent = template.Events.ElementAtOrDefault(templateEventIndex);

                            // The template has no event at this index, so the attempt fails and
                            // the start node is recorded.
                            if (templateEventCurrent == null)
                            {
                                isFound = false;
                                checkedForStartNodes.Add(startNode.Id);
                                break;
                            }

                            // optional object
                            if (templateEventCurrent.IsOptional)
                            {
                                // Consumes a run of consecutive optional events: templateEvent
                                // ends on the last optional of the run and templateEventCurrent on
                                // the event after it, which is the one the log is searched for.
                                // The last template event never joins the run, so a template
                                // ending in optional events still has a target. Example: events
                                // [A, optional B, C] at index 1 leave templateEvent = B,
                                // templateEventCurrent = C and templateEventIndex = 2.
                                templateEvent = templateEventCurrent;
                                for (int j = templateEventIndex; j < template.Events.Count; j++)
                                {
                                    var nextEvent = template.Events.ElementAtOrDefault(j);
                                    if (nextEvent != null && nextEvent.IsOptional && j < template.Events.Count - 1)
                                    {
                                        templateEvent = nextEvent;
                                        templateEventIndex++;
                                    }
                                    else
                                    {
                                        templateEventCurrent = nextEvent;
                                        break;
                                    }
                                }
                            }

                            if(templateEvent != null)
                            {
                                var objectFound = false;
                                // Scans forward for a node whose collapsed mask matches
                                // templateEventCurrent. Every non-matching node is skipped by
                                // raising the offset, and its EventId is kept as an optional
                                // event. The node read is always at i + removedEventsCount, and j
                                // only bounds the number of tries.
                                for (int j = i; j < allLogNodesList.Count; j++)
                                {
                                    var node = allLogNodesList.ElementAtOrDefault(i + removedEventsCount);
                                    // no nodes left in log
                                    if (node == null)
                                    {
                                        // Running off the end of the log counts as not finding the
                                        // event; objectFound set to true means failure here.
                                        objectFound = true;
                                        break;
                                    }

                                    if (node.NodeType != LogNodeType.TaskRecorderEvent || node.Event.EventMask == null || templateEventCurrent?.EventMask == null || !Regex.IsMatch(SpacesRegex().Replace(node.Event.EventMask, " "), templateEventCurrent.EventMask))
                                    {
                                        removedEventsCount++;
                                        
                                        if (node.EventId != null)
                                            tempEvents.Add((Guid)node.EventId);
                                    }
                                    // event found
                                    else
                                    {
                                        // Moving templateEventIndex past the matched target means
                                        // that, after an optional run, it ends one past the
                                        // required event.
                                        resultNode = node;
                                        templateEventIndex++;
                                        break;
                                    }

                                    // node wasn't found
                                    if (j == allLogNodesList.Count - 1)
                                    {
                                        // The scan used its last try without a match, so the
                                        // attempt fails.
                                        resultNode = default;
                                        objectFound = true;
                                        break;
                                    }
                                }
                                // if no event found
                                if(objectFound)
                                {
                                    isFound = false;
                                    checkedForStartNodes.Add(startNode.Id);
                                    break;
                                }

                                // Cleared so the next step is handled as required unless another
                                // optional event is reached.
                                templateEvent = null;
                            } 
                            // required object
                            else
                            {
                                // A required event must match the node at the current position.
                                // Only right after an optional run (wasOptional) is a non-matching
                                // node skipped and the same template event retried, and nodes
                                // skipped this way are not added to OptionalEvents.
                                var node = allLogNodesList.ElementAtOrDefault(i + removedEventsCount);
                                if (node == null || node.NodeType != LogNodeType.TaskRecorderEvent || node.Event.EventMask == null || templateEventCurrent.EventMask == null || !Regex.IsMatch(SpacesRegex().Replace(node.Event.EventMask, " "), templateEventCurrent.EventMask))
                                {
                                    if (wasOptional && i + removedEventsCount < allLogNodesList.Count)
                                    {
                                        removedEventsCount += 1;
                                        i -= 1;
                                        continue;
                                    }
                                    isFound = false;
                                    checkedForStartNodes.Add(startNode.Id);
                                    break;
                                }

                                resultNode = node;
                                templateEventIndex++;
                            }

                            // All template events are consumed, so the match is complete even if
                            // the step bound of the for loop has not been reached.
                            if (templateEventIndex >= template.Events.Count)
                            {
                                break;
                            }
                        }
                        if (isFound)
                        {
                            // EndTaskNodeId is the last node matched by the walk. OptionalEvents
                            // lists, once each, the event ids of nodes skipped while searching
                            // past optional events.
                            newTemplateActiosList.Add(new CreateProjectActionModel
                            {
                                TaskRecordProjectLogId = log.Id,
                                StartTaskNodeId = startNode.Id,
                                EndTaskNodeId = resultNode?.Id,
                                ExistActionTemplateId = template.Id,
                                ExistActionId = template.ActionId,
                                OptionalEvents = tempEvents.Distinct().ToList()
                            });
                            resultNode = default;
                        }
                    }
                }
            }
            // Assigns the list materialized at the start back to the log's Nodes.
            log.Nodes = allLogNodesList;
            return newTemplateActiosList;
        }

        /// <summary>
        /// Loads all events of all logs in one query that includes TargetNode, then goes log by log
        /// and keeps the KeyValue of the first XPath entry of each event's target node. Names are
        /// appended in log order and duplicates are kept, so an event present in two logs
        /// contributes twice.
        /// </summary>
        public async Task<List<string>> GetXpathNamesFromLogs(List<Log> logs)
        {
            var eventIds = logs
            .SelectMany(x => x.LogEvents)
            .Select(x => x.Id)
            .ToList();

            // Entity Framework Core translates eventIds.Contains into an IN filter, so the events
            // are fetched in one round trip rather than one per log.
            var events = await _db.TaskRecorderProjectLogEvents
                .Include(x => x.TargetNode)
                .Where(x => eventIds.Contains(x.Id))
                .ToListAsync();

            List<string> xpathNamesByLogEvents = new();
            foreach (var log in logs)
            {

                // Picks this log's events out of the loaded set; an event id with no database row
                // contributes nothing.
                var fromDatabase = events.Where(x => log.LogEvents.Select(x => x.Id).Contains(x.Id));

                xpathNamesByLogEvents.AddRange(fromDatabase
                    .Where(x => x.TargetNode?.XPath.FirstOrDefault() != null)
                    .Select(x => x.TargetNode?.XPath.FirstOrDefault()?.KeyValue)
                    .ToList());
            }

            return xpathNamesByLogEvents;
        }

        /// <summary>
        /// Builds a regex pattern from a recorded event mask: whitespace runs become one space,
        /// regex special characters are escaped so the mask matches literally, and every occurrence
        /// of each given parameter becomes the lazy wildcard .*?. Example: mask "Click [OK]" with
        /// parameter "OK" gives "Click \[.*?\]".
        /// </summary>
        private string GetParametrizedEventMask(string eventMask, List<string> optionalParams)
        {
            // Если входная строка пуста или null, возвращаем пустую строку
            if (eventMask == null)
            {
                return "";
            }

            var parametrized = eventMask;
            // Backslash comes first in this array, so backslashes inserted while escaping the
            // later characters are not escaped again.
            var specialCharacters = new[] { '\\', '.', '[', ']', '(', ')', '{', '}', '|', '+', '*', '?', '^', '$' };

            // Сводим любое количество пробелов к одному, для правильного распознования маски в регуляке
            parametrized = SpacesRegex().Replace(parametrized, " ");

            // экранируем специальные символы в самой маске
            foreach (var specialCharacter in specialCharacters)
            {
                parametrized = parametrized.Replace(specialCharacter.ToString(), @"\" + specialCharacter);
            }

            if (optionalParams.Count == 0)
            {
                return parametrized;
            }

            // ищем и заменяем входящие параметры на .*?
            // Параметр заранее обрабатываем: сводим пробелы к одному и экранируем его -> чтобы находило полное совпадение параметра в выбранном поле
            foreach (var param in optionalParams)
            {
                // The parameter is normalized the same way as the mask, so its text lines up with
                // the escaped mask.
                var paramToFind = SpacesRegex().Replace(param, " ");

                foreach (var specialCharacter in specialCharacters) 
                {
                    // Each special character becomes three backslashes plus the character, which
                    // as a pattern matches a literal backslash followed by that character, i.e.
                    // the escaped form now in the mask. Example: parameter "a.b" becomes the
                    // pattern a\\\.b, which finds the text a\.b.
                    paramToFind = paramToFind.Replace(specialCharacter.ToString(), @"\\\" + specialCharacter);
                }

                // A parameter not found in the mask leaves it unchanged; every occurrence of a
                // found one is replaced.
                if (Regex.Count(parametrized, paramToFind) > 0)
                {
                    parametrized = Regex.Replace(parametrized, paramToFind, ".*?");
                }
            }

            return parametrized;
        }

        /// <summary>
        /// Matches two or more consecutive whitespace characters, so a single tab or newline is
        /// left as is. GeneratedRegex builds the implementation at compile time.
        /// </summary>
        [GeneratedRegex(@"\s\s+")]
        private static partial Regex SpacesRegex();

        #region AutoClassifier

        /// <summary>
        /// Returns, from each catalog row, the value of the column with the given field id, after
        /// checking that the user may read the data set.
        /// </summary>
        private async Task<IEnumerable<string>> GetActionsFromCatalog(Guid dataSetId, Guid fieldId, UserDto user, CancellationToken cancellationToken)
        {
            var checkAccess = await _acessEvaluationService.IsResourceAccessible(user, AccessRuleResourceType.DataSet, AccessRole.Reader, dataSetId.ToString(), cancellationToken);
            if (!checkAccess)
                throw new AccessValidationException(_localizer["AccessDenied"]);

            // смотрим кол-во записей в каталоге
            var dataSetRequest = new DataSetDataRequestDto()
            {
                PageNumber = 1,
                PageSize = 300,
                DataSetType = DataSetType.Catalog,
            };

            // The same request serves for the count and for the data, and rejecting counts above
            // 300 guarantees the single page of 300 rows holds the whole catalog.
            var catalogRecordsCount = await _dataSetQueryFacade.GetTotalRecordsInDatasetAsync(dataSetId, dataSetRequest, cancellationToken);
            if (catalogRecordsCount > 300)
                throw new BusinessValidationException(_localizer["TooManyRowsInCatalog"]);

            var dataSet = await _dataSetQueryFacade.GetDataAsync(dataSetId, dataSetRequest, user, cancellationToken);

            var columnActionName = dataSet.Fields.FirstOrDefault(f => f.Id == fieldId);
            if (columnActionName == null)
                throw new BusinessValidationException(_localizer["LinkedColumnNotFoundInCatalog"]);

            // The field is found by Id, but row values are read by the field's Name.
            var actionNames = dataSet.Data.Select(x => x[columnActionName.Name]).ToList();

            return actionNames;
        }

        /// <summary>
        /// Loads the log with its settings and requires both catalog settings, a non-empty event
        /// list and a catalog without duplicate action names. It throws a localized exception for
        /// the first rule broken.
        /// </summary>
        public async Task AutoClassifyActionsInLog(Guid logId, UserDto user, CancellationToken cancellationToken)
        {
            var log = _db.TaskRecorderProjectLogs.Include(x => x.Settings).FirstOrDefault(l => l.Id == logId);
            if (log == null)
                throw new NotFoundException(_localizer[ResourceNames.TaskRecorderLog], logId.ToString());

            if (log.Settings?.DataSetFieldFromCatalogId == null || log.Settings?.DataSetIdActionsCatalog == null)
                throw new BusinessValidationException(_localizer[LocalizationKeys.ActionCatalogNotSet]);

            var events = log.LogEvents;
            // A null LogEvents collection passes this check, because null == 0 is false.
            if (events?.Count == 0)
                throw new BusinessValidationException(_localizer[LocalizationKeys.LogNoEvents]);

            var actionNames = await GetActionsFromCatalog(log.Settings.DataSetIdActionsCatalog.Value, log.Settings.DataSetFieldFromCatalogId.Value, user, cancellationToken);

            // Names are grouped case-insensitively through ToLower, and every spelling in a
            // duplicate group is reported. Example: "Open", "open" and "Save" report "Open, open".
            var duplicates = actionNames.GroupBy(o => o.ToLower()).Where(gr => gr.Count() > 1).SelectMany(gr => gr).Distinct().ToList();
            if (duplicates.Count != 0)
                throw new BusinessValidationException(_localizer[LocalizationKeys.CatalogNameDuplicates]+ $" {string.Join(", ", duplicates)}");
        }

        #endregion

        #region ProjectMarkup
        /// <summary>
        /// Отмена разметки проекта (удаление фоновой задачи):
        ///     - Получить фоновую задачу ({projectId} в качестве параметра)
        ///     - Проверить статус
        ///         - Если задача в процессе выполнения, то удалить ее
        ///         - Если задачи нет, то ничего не делать
        /// </summary>
        public bool CancelMarkupProject(Guid projectId)
        {
            try
            {
                // Начало поиска задач резметки проекта (по имени метода и проекта в качества параментра)
                var options = new JobSearchOptions
                {
                    QueueName = "task-mining"
                };

                // Selects jobs in the task-mining queue that run MarkTasksByTemplate with
                // projectId as the second argument. The type test before the cast keeps jobs with
                // other argument types from throwing.
                var result = HangfireJobHelper.CancelJobs(
                   j => j.Value.Job.Method.Name == nameof(MarkTasksByTemplate) &&
                        j.Value.Job.Args is { Count: >= 2 } &&          // Количество параметров метода более или равно двум
                        j.Value.Job.Args[1] is Guid &&                  // Второй параметр - тип Guid
                        (Guid)j.Value.Job.Args[1] == projectId          // Второй параметр == projectId
                    , options);
                // Конец поиска задач резметки проекта (по имени метода и проекта в качества параментра)

                return result.Success;
            }
            catch (Exception ex)
            {
                // Any failure while searching or cancelling is logged and returned as false, the
                // same result as an unsuccessful cancellation.
                _logger.LogError(ex, "Error cancelling markup job for project {projectId}.", projectId);
                return false;
            }
        }

        /// <summary>
        /// Метод для определения того, запущена ли разметка проекта или нет
        /// </summary>
        public bool GetMarkupProjectStatus(Guid projectId)
        {
            var options = new JobSearchOptions { QueueName = "task-mining" };

            // Uses the same predicate as CancelMarkupProject, so both methods agree on which jobs
            // count as markup of the project; a change to one belongs in both.
            return HangfireJobHelper.HasJobs(
                j => j.Value.Job.Method.Name == nameof(MarkTasksByTemplate) &&
                     j.Value.Job.Args is { Count: >= 2 } &&          // Количество параметров метода более или равно двум
                     j.Value.Job.Args[1] is Guid &&                  // Второй параметр - тип Guid
                     (Guid)j.Value.Job.Args[1] == projectId          // Второй параметр == projectId
                , options);
        }
        #endregion
    }
}
