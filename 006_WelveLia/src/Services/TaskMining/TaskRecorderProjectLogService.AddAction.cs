/*
 * Turns a span of a recorded log's visible nodes into a project action. It finds the start and end
 * nodes and copies the matching range of events into a new or reused action template. It then
 * folds the span into its first node and removes the other nodes from the log. An action with the
 * same name already in the project is reused, so a repeated name adds a template to it instead of
 * creating a second action. AddAction does not save; it returns the actions and templates to add
 * or update, for the caller to persist. HideEvents and RestoreEvents set the hidden flag, which
 * AddAction uses to skip nodes and to mark events optional.
 */
using EntityFrameworkCore.Triggered;
using Hangfire;
using Hangfire.Server;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using Hangfire.States;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using static WelveLia.Services.TaskMining.TaskRecorderProjectLogService;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
{
    /// <summary>
    /// Changes the log, its nodes and events, and the model's ExistActionId in place. If a boundary
    /// cannot be resolved, it returns a null Action with empty lists.
    /// </summary>
    public AddActionResult AddAction(
        TaskRecorderProjectLog log,
        CreateProjectActionModel createActionModel,
        List<TaskRecorderProjectAction> actions,
        TaskRecorderProjectAction existAction = null
    )
    {
        // These three lists hold what the caller must persist. They start empty so that the early
        // exits return empty lists, not null.
        var actionsForAdd = new List<TaskRecorderProjectAction>();
        var actionsForUpdate = new List<TaskRecorderProjectAction>();
        var templatesForUpdate = new List<TaskRecorderProjectActionTemplate>();

        //фильтруем скрытые и сортируем события
        var nodes = log.Nodes
            .Where(x => x.Event is { IsHidden: false })
            .OrderBy(n => n.EventTime)
            .ToList();

        // All events are kept, hidden ones included, so the range taken below also covers hidden
        // events that lie between the boundaries.
        var events = log.LogEvents
            .OrderBy(e => e.EventTime)
            .ToList();

        // -1 matches FindIndex's not-found value. If neither id is given for a boundary, the index
        // stays -1 and the call returns the empty result.
        var startNodeIndex = -1;
        var endNodeIndex = -1;

        // Если переданы EventId, используем их
        if (createActionModel.StartTaskEventId != null)
        {
            // An event id takes precedence over a node id. Only visible nodes are searched, so a
            // hidden boundary gives -1.
            startNodeIndex = nodes.FindIndex(x => x.EventId == createActionModel.StartTaskEventId);
        }

        else if (createActionModel.StartTaskNodeId != null)
        {
            startNodeIndex = nodes.FindIndex(x => x.Id == createActionModel.StartTaskNodeId);
        }
 

        if (createActionModel.EndTaskEventId != null)
        {
            endNodeIndex = nodes.FindIndex(x => x.EventId == createActionModel.EndTaskEventId);
        }

        else if (createActionModel.EndTaskNodeId != null)
        {
            endNodeIndex = nodes.FindIndex(x => x.Id == createActionModel.EndTaskNodeId);
        }

        if (startNodeIndex == -1 || endNodeIndex == -1)
        {
            return new AddActionResult
            {
                Action = null,
                ActionsForAdd = actionsForAdd,
                ActionsForUpdate = actionsForUpdate,
                TemplatesForUpdate = templatesForUpdate
            };
        }

        // Node positions are mapped to positions in the full event list. For example, boundaries
        // on events 1 and 4 take events 1 to 4, including a hidden event 3.
        var startEventIndex = events.FindIndex(x => x.Id == nodes[startNodeIndex].EventId);
        var endEventIndex = events.FindIndex(x => x.Id == nodes[endNodeIndex].EventId);

        if (startEventIndex == -1 || endEventIndex == -1)
        {
            return new AddActionResult
            {
                Action = null,
                ActionsForAdd = actionsForAdd,
                ActionsForUpdate = actionsForUpdate,
                TemplatesForUpdate = templatesForUpdate
            };
        }

        // Both event ids are read here because the start node's EventId is cleared further down.
        var startEventId = nodes[startNodeIndex].EventId;
        var endEventId = nodes[endNodeIndex].EventId;

        var startNode = nodes[startNodeIndex];

        //проверяем, есть ли уже действие с таким названием в проекте
        TaskRecorderProjectAction existActionByName = null;
        // This is the method's only database read: an exact name match within the log's project.
        existActionByName = _db.TaskRecorderProjectActions
            .Where(x => x.ProjectId == log.TaskRecordProjectId)
            .FirstOrDefault(x => x.Name == createActionModel.Name);

        //если действие найдено, это действие будет переопределено (или добавлен новый его шаблон)
        if (existActionByName != null && createActionModel.ExistActionId == null)
        {
            // Writing the found id back into the model makes the branches below extend the
            // same-named action rather than build a second one.
            createActionModel.ExistActionId = existActionByName.Id;
        }

        // The action id comes from the existing id first, then the requested new id, then a fresh
        // Guid.
        var actionId = createActionModel.ExistActionId ?? createActionModel.NewActionId ?? Guid.NewGuid();
        var newActionTemplateId = createActionModel.ExistActionTemplateId ?? Guid.NewGuid();

        // Получаем подпоследовательность событий для действия
        var actionEvents = events.GetRange(startEventIndex, endEventIndex - startEventIndex + 1);

        // The range is inclusive, so start 2 and end 5 take events 2 to 5, four in all. GetRange
        // throws if the end event sorts before the start.
        foreach (var e in actionEvents)
        {
            // The flag is overwritten, not only set: an event that is neither listed nor hidden
            // becomes required again.
            e.IsOptional = createActionModel.OptionalEvents.Contains(e.Id) || e.IsHidden;
        }

        // Рассчитываем выполнения в секундах
        var timeSpan = actionEvents.Last().EventTime - actionEvents.First().EventTime;
        // Convert.ToInt32 rounds to the nearest whole number, taking halves to even: 90.5 s gives
        // 90 and 91.5 s gives 92.
        var secondsCost = Convert.ToInt32(timeSpan.TotalSeconds);

        // Создаем список шаблонов заранее
        var eventSortSequence = 0;
        // ToList runs the projection at once, so the shared counter numbers the template events 0,
        // 1, 2 in time order.
        var eventsList = actionEvents
            .Select(x =>
            {
                var eventMask = GetParametrizedEventMask(x.EventMask, createActionModel.OptionalParams);

                // HasParamsMask is true when the parametrized mask contains the ".*?" pattern.
                return new TaskRecordProjectTaskTemplateEvent
                {
                    ActionTemplateId = newActionTemplateId,
                    EventId = x.Id,
                    Type = x.Type,
                    TargetName = x.TargetName,
                    Info = x.Info,
                    EventMask = eventMask,
                    SortSequence = eventSortSequence++,
                    IsOptional = x.IsOptional,
                    HasParamsMask = eventMask.Contains(".*?")
                };
            })
            .ToList();

        // Если есть существующее действие, используем его
        var action = existAction
            ?? existActionByName
            ?? actions.FirstOrDefault(x => x.Id == createActionModel.ExistActionId);

        //если переопределяемо существующее действие
        // Если ExistActionTemplateId не передан, добавляем новый шаблон в действие
        if (createActionModel.ExistActionId != null && createActionModel.ExistActionTemplateId == null && action != null)
        {
            // This branch runs when an existing action id is known, no template id is given and an
            // action was resolved; a new template is attached to that action.
            var newActionTemplate = new TaskRecorderProjectActionTemplate
            {
                Id = newActionTemplateId, ActionId = action.Id, SecondsCost = secondsCost, Events = eventsList
            };

            templatesForUpdate.Add(newActionTemplate);
            // The null check comes first because Union needs a source list. Union then drops any
            // parameters already present.
            action.OptionalParams ??= [];

            action.OptionalParams = action.OptionalParams.Union(createActionModel.OptionalParams).ToList();

            // An action that is not in the caller's list goes to add, for example one found only
            // by name in the database.
            if (actions.Any(x => x.Id == createActionModel.ExistActionId))
            {
                actionsForUpdate.Add(action);
            }

            else
            {
                actionsForAdd.Add(action);
            }
        }

        else if (createActionModel.ExistActionId != null && createActionModel.ExistActionTemplateId != null)
        {
            // When both ids are given, the existing template is reused and nothing goes into any
            // list. The caller's instance wins over the one passed in or found by name.
            action = actions.FirstOrDefault(x => x.Id == createActionModel.ExistActionId) ?? action;
            action.OptionalParams ??= [];
            action.OptionalParams = action.OptionalParams.Union(createActionModel.OptionalParams).ToList();
            newActionTemplateId = createActionModel.ExistActionTemplateId.Value;
        }

        // Если действия нет, то создаем новое
        else
        {
            // Reached when no existing id is set, or when one is set without a template id but no
            // action was resolved. A passed-in action is reused; otherwise one is built with
            // actionId.
            action ??= new TaskRecorderProjectAction
            {
                Id = actionId,
                Name = createActionModel.Name,
                Templates = [],
                OptionalParams = createActionModel.OptionalParams
            };

            // Устанавливаем ProjectId
            action.ProjectId = log.TaskRecordProjectId;

            // Добавляем новые шаблоны к списку
            if (createActionModel.ExistActionTemplateId == null)
            {
                var newActionTemplate = new TaskRecorderProjectActionTemplate
                {
                    Id = newActionTemplateId, ActionId = action.Id, SecondsCost = secondsCost, Events = eventsList
                };

                templatesForUpdate.Add(newActionTemplate);
            }

            // With no ExistActionId or an empty list, All is true and the action goes to add.
            if (actions.All(x => x.Id != createActionModel.ExistActionId))
            {
                actionsForAdd.Add(action);
            }
            else
            {
                actionsForUpdate.Add(action);
            }
        }

        // The first node now stands for the whole span. Its EventId is cleared because the span is
        // held in StartTaskEventId and EndTaskEventId.
        startNode.StartTaskEventId = startEventId;
        startNode.EndTaskEventId = endEventId;
        startNode.NodeType = LogNodeType.Task;
        startNode.EventId = null;
        startNode.Action = action;
        startNode.SecondsCost = secondsCost;
        startNode.ActionTemplateId = newActionTemplateId;

        // Привязываем события
        foreach (var evt in actionEvents)
        {
            // Every event in the span, hidden ones included, points back to the task node.
            evt.MarkedEventNodeId = startNode.Id;
        }

        // Удаляем узлы (кроме первого) в диапазоне, который принадлежит нашему действию
        var nodesToRemove = nodes.GetRange(startNodeIndex + 1, endNodeIndex - startNodeIndex);

        // Осуществляем удаление
        foreach (var nodeToRemove in nodesToRemove)
        {
            // GetRange from start+1 with count end−start covers start+1 through end, so start 2
            // and end 5 removes nodes 3, 4 and 5. Hidden nodes inside the span are not in the
            // filtered list, so they stay in log.Nodes.
            log.Nodes.Remove(nodeToRemove);
        }

        // UpdateNodeId is set only on this success path.
        return new AddActionResult
        {
            Action = action,
            ActionsForAdd = actionsForAdd,
            ActionsForUpdate = actionsForUpdate,
            TemplatesForUpdate = templatesForUpdate,
            UpdateNodeId = startNode.Id
        };
    }

    /// <summary>
    /// Ids with no matching row are ignored. Unlike AddAction, the change is saved at once.
    /// </summary>
    public async Task HideEvents(IEnumerable<Guid> eventIds)
    {
        // EF Core translates Contains on the id collection into an IN filter.
        var events = await _db.TaskRecorderProjectLogEvents.Where(x => eventIds.Contains(x.Id)).ToListAsync();

        foreach (var logEvent in events)
        {
            logEvent.IsHidden = true;
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// A restored event is again usable as a boundary. It counts as optional in a later AddAction
    /// only if it is listed in OptionalEvents.
    /// </summary>
    public async Task RestoreEvents(IEnumerable<Guid> eventIds)
    {
        var events = await _db.TaskRecorderProjectLogEvents.Where(x => eventIds.Contains(x.Id)).ToListAsync();

        foreach (var logEvent in events)
        {
            logEvent.IsHidden = false;
        }

        await _db.SaveChangesAsync();
    }
}
