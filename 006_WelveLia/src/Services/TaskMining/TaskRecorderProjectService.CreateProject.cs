/*
 * Creates a task recorder project and removes an action from a project, both through the shared
 * `_context` and recorded with `_securityAuditService`. `CreateProject` rejects a name already in
 * use, stores the trimmed name with default search settings, saves, then audits and returns the
 * new Id. `DiscardAllActionEventsInProjectLogs` loads the action and its owning project with all
 * log nodes and events. It discards the action's nodes from each log through `_projectLogService`,
 * then deletes the action and its templates and saves.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using System.Linq.Expressions;
using Microsoft.Extensions.Localization;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectService : ITaskRecorderProjectService
    {
        public async Task<Guid> CreateProject(CreateTaskRecorderProjectRequest projectRequest, CancellationToken cToken)
        {
            // The uniqueness check runs before anything is added to the context, so a duplicate
            // name throws and nothing is saved.
            var projectNameIsUnique = await IsProjectNameUniqueAsync(projectRequest.Name, default, cToken);
            if (!projectNameIsUnique)
            {
                // The localized template receives the requested name as its format argument.
                throw new ConflictException(string.Format(_localizer["ProjectWithNameAlreadyExists"], projectRequest.Name));
            }

            // Defaults: auto update on, duration, event-length and similarity limits at 0, a
            // maximum gap of 5 events, no process names, and all five event mask fields enabled.
            var project = new TaskRecorderProject()
            {
                Name = projectRequest.Name.Trim(), SourceProjectId = projectRequest.SourceProjectId, SourceProjectBranchId = projectRequest.SourceProjectBranchId, SearchSettings = new ProcessSearchSettings()
                {
                    EnabledAutoUpdate = true, MinDurationSeconds = 0, MaxDurationSeconds = 0, MinEventsLength = 0, MaxEventsLength = 0, MaxGapEventsLength = 5, ProcessNames = Array.Empty<string>(), SimilarityThreshold = 0,
                    EventMask = new UserEventMaskSetting()
                    {
                        EventType = true, ProcessName = true, WindowTitle = true, ControlType = true, ControlContent = true,
                    }
                }
            };

            _context.TaskRecorderProjects.Add(project);
            // Saving happens before the audit call, so the logged `ResourceId` is the Id of the
            // stored project.
            await _context.SaveChangesAsync(cToken);

            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Create, ActionResult = AuditOperationResult.Success, Resource = nameof(TaskRecorderProject),
                ResourceId = project.Id.ToString(), Message = "Creating project in task monitor", Payload = new { ProjectName = project.Name }
            }, cToken);

            return project.Id;
        }

        /// <summary>
        /// Удаляет записи из лога проекта которые связанны с действием по его идентификатору 
        /// </summary>
        private async Task DiscardAllActionEventsInProjectLogs(Guid actionId)
        {
            // Split query loads the action with its templates and their events; a missing action
            // throws `NotFoundException` before any change.
            var action = await _context.TaskRecorderProjectActions.AsSplitQuery()
                .Include(x => x.Templates)
                .ThenInclude(x => x.Events)
                .FirstOrDefaultAsync(x => x.Id == actionId)
                ?? throw new NotFoundException("Action not found");

            // The owning project is found through `action.ProjectId`, with each log's nodes and
            // log events loaded, so the discards below work on loaded collections.
            var project = await _context.TaskRecorderProjects.AsSplitQuery()
                .Include(x => x.Logs)
                .ThenInclude(y => y.Nodes)
                .Include(x => x.Logs)
                .ThenInclude(y => y.LogEvents)
                .FirstOrDefaultAsync(x => x.Id == action.ProjectId)
                ?? throw new NotFoundException("Project not found");


            foreach (var log in project.Logs)
            {
                // Nodes of this action whose status is created are skipped; every other node of
                // this action is discarded by its Id. The nodes are listed first, as each discard
                // removes from log.Nodes.
                foreach (var node in log.Nodes.Where(x => x.ActionId == actionId && x.PropertyStatus != PropertyStatus.created).ToList())
                {
                    await _projectLogService.DiscardProjectActionInLog<TaskRecorderProjectLogNode, TaskRecorderProjectLogEvent>(log, node.Id);
                }
            }

            // Templates are removed explicitly alongside the action.
            _context.RemoveRange(action.Templates);
            _context.Remove(action);

            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete, ActionResult = AuditOperationResult.Success, Resource = nameof(TaskRecorderProjectAction),
                ResourceId = action.Id.ToString(), Message = $"Deleting action {action.Name}", Payload = new { ActionName = action.Name }
            });

            // This single save commits the action and template removals after the audit entry is
            // logged.
            await _context.SaveChangesAsync();
        }
    }
}
