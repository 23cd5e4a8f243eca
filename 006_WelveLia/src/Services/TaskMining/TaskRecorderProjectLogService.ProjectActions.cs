/*
 * Project actions recorded in project logs are renamed, created and discarded here. A rename is
 * saved only when the name is the only thing that differs in the edit. Discarding loads a log and
 * removes the node, its start event and any matching end event. It then relinks the neighbouring
 * nodes, moves the node's children up to its parent and saves. After that it deletes project
 * actions and templates that no node in any of the project's logs still references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining {
    public partial class TaskRecorderProjectLogService : WelveLia.Services.TaskMining.Interfaces.ITaskRecorderProjectLogService
    {
        /// <summary>
        /// Returns true only after saving a new name. It returns false, without changing anything,
        /// when the node id is not a Guid, no node has that id, the name is unchanged, or the start
        /// event, end event, optional params or optional events differ from what is stored.
        /// </summary>
        public async Task<bool> CheckAndUpdateName(EditProjectActionModel editProjectActionModel)
        {
            if (!Guid.TryParse(editProjectActionModel.NodeId, out Guid nodeId))
            {
                return false;
            }

            TaskRecorderProjectLogNode node = await _db.TaskRecorderProjectLogNodes
                .Include(x => x.Action)
                .Include(x => x.ActionTemplate)
                .ThenInclude(x => x.Events)
                .FirstOrDefaultAsync(x => x.Id == nodeId);

            if(node != null)
            {
                if(editProjectActionModel.Name == node.Action.Name)
                {
                    return false;
                }

                if(editProjectActionModel.StartTaskEventId != node.StartTaskEventId || editProjectActionModel.EndTaskEventId != node.EndTaskEventId)
                {
                    return false;
                }

                // Comparing as sets ignores order and duplicates, so ["a","a","b"] counts as equal
                // to ["b","a"].
                if(!new HashSet<string>(editProjectActionModel.OptionalParams).SetEquals(node.Action.OptionalParams))
                {
                    return false;
                }

                // Optional template events with a null EventId are compared as Guid.Empty, so a
                // Guid.Empty in the edit matches them.
                if(!new HashSet<Guid>(editProjectActionModel.OptionalEvents).SetEquals(node
                    .ActionTemplate
                    .Events
                    .Where(x => x.IsOptional)
                    .Select(x=> x.EventId ?? Guid.Empty)
                    .ToList()))
                {
                    return false;
                }

                node.Action.Name = editProjectActionModel.Name;

                await _db.SaveChangesAsync();

                return true;
            }

            return false;

        }

        public async Task<(TaskRecorderProjectAction, Guid?)> CreateProjectAction(
            CreateProjectActionModel createActionModel, TaskRecorderProjectAction existAction = null)
        {
            // Passing existAction lets the shared helper work with an action that already exists
            // instead of starting fresh; the Guid? half of the tuple is returned as the helper
            // produces it.
            return await CreateProjectLogActionAsync(createActionModel, existAction);
        }

        public async Task<TaskRecorderProjectAction> DiscardProjectAction(Guid? projectLogId, Guid? nodeId)
        {
            // A split query loads the nodes with their actions and the log events in separate
            // queries, and a missing log raises NotFoundException.
            TaskRecorderProjectLog log = await _db.TaskRecorderProjectLogs
                .AsSplitQuery()
                .Include(x => x.Nodes)
                .ThenInclude(x => x.Action)
                .Include(x => x.LogEvents).FirstOrDefaultAsync(x => x.Id == projectLogId) ??
                throw new NotFoundException("Log not found");

            // The action is read before the discard because the node is removed from log.Nodes
            // during it.
            TaskRecorderProjectAction action = log.Nodes.FirstOrDefault(x => x.Id == nodeId)?.Action;

            await DiscardProjectActionInLog(log, nodeId);

            // This save writes the reparented child nodes and events, which
            // DiscardProjectActionInLog changes after its own save.
            await _db.SaveChangesAsync();

            if (projectLogId != null)
            {
                // Pruning runs after the save, so the node counts it queries no longer include the
                // discarded node.
                await RemoveEmptyActionsInProjectByLogId(projectLogId.Value);
            }

            return action;
        }

        /// <summary>
        /// Works on any log whose nodes and events implement the recorder interfaces, and does
        /// nothing when no node has nodeId.
        /// </summary>
        public async Task DiscardProjectActionInLog<TNode, TEvent>(ITaskRecorderLog<TNode, TEvent> log, Guid? nodeId)
            where TNode : ITaskRecorderLogNode, new()
            where TEvent : ITaskRecorderLogEvent
        {
            TNode node = log.Nodes.FirstOrDefault(x => x.Id == nodeId);

            if (node != null)
            {
                log.Nodes.Remove(node);

                // A node's start event is the log event that shares the node's Id.
                TEvent start = log.LogEvents.FirstOrDefault(x => x.Id == nodeId);
                TEvent end = default;

                if (start != null)
                {
                    // For a start event, the end event points back to the node through
                    // TaskEventId. For a simple event, the end event is the last one with the same
                    // TaskEventId that was recorded after it.
                    if (start is ITaskRecorderStartLogEvent)
                    {
                        end = log.LogEvents.FirstOrDefault(x => x.TaskEventId == nodeId && x is ITaskRecorderEndLogEvent);
                    }
                    else
                    {
                        ITaskRecorderSimpleEvent simpleEvent =
                        (ITaskRecorderSimpleEvent)start;

                        end = log.LogEvents.LastOrDefault(x => x.TaskEventId == simpleEvent.TaskEventId &&
                            x.RecordDate > simpleEvent.RecordDate &&
                            x is ITaskRecorderEndLogEvent);
                    }

                    if (end != null)
                    {
                        _ = log.LogEvents.Remove(end);
                    }

                    _ = log.LogEvents.Remove(start);
                }

                // Siblings stay linked only within the same parent. If the node is last, its
                // previous sibling's Next becomes null. Otherwise, removing B from A→B→C sets
                // C.Previous to A and A.Next to C, and A is found by its Next pointer rather than
                // by B.Previous.
                if (node.Next == null && node.Previous != null)
                {
                    ITaskRecorderLogNode oldPrevious = log.Nodes.FirstOrDefault(x => x.Id == node.Previous);

                    if (oldPrevious != null && node.ParentId == oldPrevious.ParentId)
                    {
                        oldPrevious.Next = node.Next;
                    }
                }
                else if (node.Next != null)
                {
                    ITaskRecorderLogNode oldNext = log.Nodes.FirstOrDefault(x => x.Id == node.Next);

                    if (oldNext != null && node.ParentId == oldNext.ParentId)
                    {
                        oldNext.Previous = node.Previous;

                        if (log.Nodes.Any(x => x.Next == node.Id))
                        {
                            ITaskRecorderLogNode oldParent = log.Nodes.FirstOrDefault(x => x.Next == node.Id);

                            if (oldParent != null && node.ParentId == oldParent.ParentId)
                            {
                                oldParent.Next = node.Next;
                            }
                        }
                    }
                }

                // Unlinking is saved here, but the reparenting below is only saved by the caller.
                await _db.SaveChangesAsync();

                // Children move up to the removed node's parent, or to the top level when that
                // parent is null, so they are not left pointing at a missing node.
                ITaskRecorderLogNode[] childrens = [.. log.Nodes.Where(x => x.ParentId == nodeId)];

                for (int i = 0; i < childrens.Length; i++)
                {
                    childrens[i].ParentId = node.ParentId;
                }

                ITaskRecorderLogEvent[] eventChildrens = [.. log.LogEvents.Where(x => x.ParentId == nodeId)];

                for (int i = 0; i < eventChildrens.Length; i++)
                {
                    eventChildrens[i].ParentId = node.ParentId;
                }
            }
        }

        /// <summary>
        /// Returns quietly when the log does not exist. Otherwise it deletes every action and
        /// template of the project that no node in any of the project's logs refers to.
        /// </summary>
        private async Task RemoveEmptyActionsInProjectByLogId(Guid logId)
        {
            TaskRecorderProjectLog log = await _db.TaskRecorderProjectLogs.FirstOrDefaultAsync(x => x.Id == logId);

            if (log == null)
            {
                return;
            }

            Guid projectId = log.TaskRecordProjectId;

            List<TaskRecorderProjectLog> projectLogs = await _db.TaskRecorderProjectLogs
                .Include(x => x.Nodes)
                .Where(x => x.TaskRecordProjectId == projectId)
                .ToListAsync();

            List<TaskRecorderProjectAction> actions = await _db.TaskRecorderProjectActions
                .Where(x => x.ProjectId == projectId)
                .AsSplitQuery()
                .Include(x => x.Templates)
                .ThenInclude(x => x.Events)
                .ToListAsync();

            actions.ForEach(act =>
            {
                // Usage is counted across all logs of the project, so an action used in another
                // log is kept.
                int nodesCount = projectLogs.Sum(x => x.Nodes.Count(c => c.ActionId == act.Id));

                if (nodesCount == 0)
                {
                    _db.TaskRecorderProjectActions.Remove(act);
                }

                // Templates are checked even when their action was just removed, and each unused
                // one is removed on its own.
                foreach (var template in act.Templates)
                {
                    int templatesNodesCount = projectLogs.Sum(x => x.Nodes.Count(c => c.ActionTemplateId == template.Id));

                    if (templatesNodesCount == 0)
                    {
                        _db.TaskRecorderProjectActionsTemplates.Remove(template);
                    }
                }
            });

            await _db.SaveChangesAsync();
        }
    }
}
