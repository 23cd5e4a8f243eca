/*
 * Works with logs inside task recorder projects. It queues, cancels and checks markup runs for a
 * project or a log. It lists and details logs, splits a log at events, and hides or restores
 * events. It creates, discards and auto-classifies project actions, including template-based
 * markup that takes a Hangfire PerformContext.
 */
using Hangfire.Server;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecorderProjectLogService
{
    Task QueueMarkTasks(Guid projectId);
    Task QueueMarkTasksInLog(Guid logId);
    /// <summary>
    /// These two are synchronous and return bool, unlike the queueing methods above them.
    /// </summary>
    bool CancelMarkupProject(Guid projectId);
    bool GetMarkupProjectStatus(Guid projectId);

    Task<List<TaskRecorderProjectLogViewModel>> GetProjectLogs(Guid projectId);

    Task<TaskRecorderProjectLog> GetProjectLogDetails(Guid logId);

    Task<List<TaskRecorderProjectLog>> GetProjectLogsOptionsDetails(Guid actionId);

    Task SplitLogByEvents(Guid logId, List<Guid> eventIds);

    Task DeleteTaskRecordProjectLog(Guid id);
    Task<bool> CheckAndUpdateName(EditProjectActionModel editProjectActionModel);

    /// <summary>
    /// Returns a tuple whose action and Guid parts may each be null.
    /// </summary>
    Task<(TaskRecorderProjectAction?, Guid?)> CreateProjectAction(CreateProjectActionModel createActionModel,
        TaskRecorderProjectAction? existAction = null);

    Task<TaskRecorderProjectAction?> DiscardProjectAction(Guid? projectLogId, Guid? nodeId);

    /// <summary>
    /// TNode must have a parameterless constructor here, while TEvent need not have one.
    /// </summary>
    Task DiscardProjectActionInLog<TNode, TEvent>(ITaskRecorderLog<TNode, TEvent> log, Guid? nodeId)
        where TNode : ITaskRecorderLogNode, new()
        where TEvent : ITaskRecorderLogEvent;

    AddActionResult AddAction(TaskRecorderProjectLog log, CreateProjectActionModel createActionModel,
        List<TaskRecorderProjectAction> actions, TaskRecorderProjectAction? existAction = null);

    Task HideEvents(IEnumerable<Guid> eventIds);
    Task RestoreEvents(IEnumerable<Guid> eventIds);

    /// <summary>
    /// PerformContext is Hangfire's context for a running job, so this method is shaped to run as a
    /// background job.
    /// </summary>
    Task MarkTasksByTemplate(TaskRecorderProjectAction action, Guid? projectId, Guid? logId,
        PerformContext performContext, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// checkedForStartNodes is passed by ref, so the callee may replace the list and the caller
    /// then holds the replacement.
    /// </summary>
    List<CreateProjectActionModel> MarkupTasksInLog<TNode, TEvent>(ITaskRecorderLog<TNode, TEvent> log, 
        TaskRecorderProjectAction action, List<TaskRecorderProjectActionTemplate> templates, List<TaskRecorderProjectAction> actionsList, ref List<Guid> checkedForStartNodes)
        where TNode : ITaskRecorderLogNode
        where TEvent : ITaskRecorderLogEvent;

    Task<List<string>> GetXpathNamesFromLogs(List<TaskRecorderProjectLog> logs);
    Task AutoClassifyActionsInLog(Guid logId, UserDto user, CancellationToken cancellationToken);
}
