/*
 * Runs a Hangfire job that marks up task recorder logs against action templates, either for a
 * whole project or for one log. It waits its turn while any other job is processing, then loads
 * the project with its ordered logs, nodes and events. It runs MarkupTasksInLog on each selected
 * log and turns the results into new actions through AddAction. All additions are saved together,
 * after which a SignalR event and, for project-wide runs, a notification report the outcome.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Hangfire;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Mapster;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.InputModels;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
{
    public async Task MarkTasksByTemplate(TaskRecorderProjectAction? action, Guid? projectId, Guid? logId, PerformContext performContext, CancellationToken cancellationToken = default)
    {
        // Passing both ids ends the job at once. Scope comes from the log id, the project id, or
        // failing both, the action's project.
        if (projectId.HasValue && logId.HasValue)
        {
            return;
        }

        var currentJobId = performContext.BackgroundJob.Id;

        // Markup jobs are run one at a time: while another job is processing, this one is pushed
        // back 10 seconds and retried, not run alongside it.
        if (HangfireJobHelper.HasJobs(job => job.Key != currentJobId, JobSearchOptions.OnlyProcessingJobs))
        {
            BackgroundJob.Reschedule(currentJobId, TimeSpan.FromSeconds(10));
            return;
        }

        TaskRecorderProject? project = null;

        try
        {
            // A log id takes priority: the project is found through the log's owner.
            if (logId != null)
            {
                var log = await _dbContext.TaskRecorderProjectLogs
                    .FirstOrDefaultAsync(x => x.Id == logId, cancellationToken);

                projectId = log.TaskRecordProjectId;
            }

            // Logs are loaded in CreatedAt order, and nodes and log events in EventTime order. A
            // missing project throws into the general catch below, which logs and notifies.
            project = await _dbContext.TaskRecorderProjects
                .Include(x => x.Logs.OrderBy(c => c.CreatedAt))
                    .ThenInclude(x => x.Nodes.OrderBy(c => c.EventTime))
                        .ThenInclude(x => x.Event)
                    .Include(x => x.Logs.OrderBy(c => c.CreatedAt))
                        .ThenInclude(x => x.LogEvents.OrderBy(c => c.EventTime))
                .FirstOrDefaultAsync(x => x.Id == (projectId ?? action.ProjectId), cancellationToken) ?? throw new NotFoundException("Project not found");

            // A project with no logs returns here, with no hub event and no notification.
            if (project.Logs.Count == 0)
            {
                return;
            }

            // Passed by ref to each MarkupTasksInLog call, so a single list spans every log in
            // this run.
            List<Guid> _createdGuidEventList = new();

            // With no action given, the templates of all the project's actions are used, their
            // events in SortSequence order, loaded untracked and flattened.
            var templates = action != null
                ? action.Templates
                : _dbContext.TaskRecorderProjectActions
                    .Include(x => x.Templates)
                        .ThenInclude(x => x.Events.OrderBy(c => c.SortSequence))
                    .Where(x => x.ProjectId == project.Id)
                    .AsNoTracking()
                    .ToList()
                    .SelectMany(x => x.Templates)
                    .ToList();

            // Every action is loaded, without a project filter, so ExistActionId can be matched
            // below.
            var actions = await _dbContext.TaskRecorderProjectActions
                .AsNoTracking()
                .Include(x => x.Templates)
                    .ThenInclude(x => x.Events)
                .ToListAsync(cancellationToken);

            foreach (var log in (!logId.HasValue ? project.Logs : new List<TaskRecorderProjectLog> { project.Logs.First(x => x.Id == logId) }))
            {
                var actionList = MarkupTasksInLog(log, action, templates, actions, ref _createdGuidEventList);

                // Checked after each log. Nothing is saved before the loop ends, so cancelling
                // here discards all work.
                cancellationToken.ThrowIfCancellationRequested();

                actionList.ForEach(x =>
                {
                    AddAction(log, x, actions, actions.FirstOrDefault(a => a.Id == x.ExistActionId)).ActionsForAdd
                        .ForEach(a => _dbContext.TaskRecorderProjectActions.Add(a));
                });
            }

            // One save covers the actions queued for every log.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Trigger SignalR event to notify that the project markup process has been completed
            await _markupHub.MarkupCompleteEvent(cancellationToken);

            // Only analytic recipients can get notification about the markup
            if (!logId.HasValue)
            {
                var analyticRecipients = await _userContext.GetAnalyticRecipients();

                await _notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = NotificationType.TaskMining,
                    Title = project.Name,
                    Description = "ProjectMarkupFinished",
                    ToUsers = analyticRecipients,
                });
            }
        }
        catch (OperationCanceledException)
        {
            if (!logId.HasValue)
            {
                var analyticRecipients = await _userContext.GetAnalyticRecipients();

                await _notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = NotificationType.TaskMining,
                    Title = project?.Name,
                    Description = "ProjectMarkupCancelled",
                    ToUsers = analyticRecipients,
                });
            }

            // The job's token is already cancelled, so None lets the hub event still be sent.
            await _markupHub.MarkupCompleteEvent(CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (!logId.HasValue)
            {
                var analyticRecipients = await _userContext.GetAnalyticRecipients();

                await _notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = NotificationType.TaskMining,
                    Title = project?.Name,
                    Description = "ProjectMarkupFinishedWithError",
                    ToUsers = analyticRecipients,
                });
            }

            // The exception is not rethrown, so the job ends normally after logging.
            _logger.LogError(ex, $"An error occured while trying to MarkTasksByTemplate in project with id: {projectId}.");
        }
    }
}
