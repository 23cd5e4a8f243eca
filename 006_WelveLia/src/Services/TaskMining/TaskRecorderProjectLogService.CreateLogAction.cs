/*
 * Adds an action to a task recorder project log: the log and all stored actions are loaded with
 * their related nodes, events and templates, and AddAction decides which actions and templates to
 * add or update. The changes are saved in one call, the action is detached, and an audit entry
 * records its creation.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Models.Audit;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
{
    /// <summary>
    /// existAction is passed unchanged to AddAction, and the returned node id is the one AddAction
    /// reports.
    /// </summary>
    public async Task<(TaskRecorderProjectAction action, Guid? updateNodeId)> CreateProjectLogActionAsync(
        CreateProjectActionModel createActionModel,
        TaskRecorderProjectAction existAction = null
    )
    {
        TaskRecorderProjectLog log = await repositoryContext.TaskRecorderProjectLogs
            .Include(x => x.Nodes)
            .ThenInclude(x => x.Event)
            .Include(x => x.LogEvents)
            .FirstOrDefaultAsync(x => x.Id == createActionModel.TaskRecordProjectLogId);

        if (log == null)
        {
            throw new NotFoundException("Log not found");
        }

        // The query is not filtered by log, so AddAction sees every stored action with its
        // templates and template events.
        List<TaskRecorderProjectAction> existingActions = await repositoryContext.TaskRecorderProjectActions
            .Include(x => x.Templates)
            .ThenInclude(x => x.Events).ToListAsync();

        AddActionResult addActionOperationResult = AddAction(log, createActionModel, existingActions, existAction);

        // Marks the log as modified so changes AddAction made to it are saved.
        repositoryContext.Update(log);

        addActionOperationResult.ActionsForAdd.ForEach(act => repositoryContext.TaskRecorderProjectActions.Add(act));
        addActionOperationResult.ActionsForUpdate.ForEach(act => repositoryContext.TaskRecorderProjectActions.Update(act));
        // Entries in TemplatesForUpdate are registered with Add, not Update.
        addActionOperationResult.TemplatesForUpdate.ForEach(template =>
            repositoryContext.TaskRecorderProjectActionsTemplates.Add(template));

        // All the tracked changes are committed in this one save.
        await repositoryContext.SaveChangesAsync();

        // After the save, the context stops tracking the returned action.
        repositoryContext.Entry(addActionOperationResult.Action).State = EntityState.Detached;

        if (addActionOperationResult.Action != null)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Create,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorderProjectAction",
                ResourceId = addActionOperationResult.Action.Id.ToString(),
                Message = $"Adding action {addActionOperationResult.Action.Name}",
                Payload = new { ActionName = addActionOperationResult.Action.Name }
            });
        }

        return (addActionOperationResult.Action, addActionOperationResult.UpdateNodeId);
    }
}
