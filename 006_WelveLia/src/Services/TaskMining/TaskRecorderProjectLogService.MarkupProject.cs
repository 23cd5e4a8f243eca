/*
 * Starts background action markup for either a whole project or a single project log. Each entry
 * point first loads the project and throws NotFoundException if none matches, then queues
 * MarkTasksByTemplate on the "task-mining" Hangfire queue, then writes a security audit entry. The
 * job receives either projectId or logId, with the other arguments null. Only the project-wide
 * path notifies analytic recipients before queuing.
 */
using Hangfire;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.InputModels;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Shared;
using Hangfire.Storage;

namespace WelveLia.Services.TaskMining
{
    /// <summary>
    /// Сервис для управления записями проектов.
    /// </summary>
    public partial class TaskRecorderProjectLogService : ITaskRecorderProjectLogService
    {
        /// <summary>
        /// Запустить разметку действий проекта.
        /// </summary>
        /// <param name="projectId">ID проекта.</param>
        public async Task MarkupProject(Guid projectId)
        {
            // A missing project throws here, before any notification, job or audit entry is
            // created.
            var project = await _db.TaskRecorderProjects
                    .FirstOrDefaultAsync(p => p.Id == projectId)
                ?? throw new NotFoundException("Project not found");

            var recipients = await recipientService.GetAnalyticRecipients();

            // The description is the enum member's name as text, not a localized message.
            await notificationService.AddNotification(new NotificationCreateRequest()
            {
                Type = NotificationType.TaskMining,
                Title = project.Name,
                Description = MarkupStatusType.ProjectMarkupStarted.ToString(),
                ToUsers = recipients
            });

            // The job is only queued, so the method returns before markup runs. The audit entry
            // below records a start, not a result, and is skipped if enqueueing throws.
            BackgroundJob.Enqueue("task-mining",
                () => MarkTasksByTemplate(null, projectId, null, null, CancellationToken.None));

            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Execute,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorderProject",
                ResourceId = project.Id.ToString(),
                Message = $"Starting action markup in project {project.Name}",
                Payload = new { ProjectName = project.Name }
            });
        }

        /// <summary>
        /// Запустить разметку действий записи проекта.
        /// </summary>
        /// <param name="logId">ID записи.</param>
        public async Task MarkupProjectLog(Guid logId)
        {
            // The project is found through its Logs collection. It is used only for the audit
            // entry, while the job receives the log id itself.
            var project = await _db.TaskRecorderProjects
                    .Where(x => x.Logs.Any(c => c.Id == logId))
                    .FirstOrDefaultAsync()
                ?? throw new NotFoundException($"Project with log id [{logId}] not found");

            // Unlike the project-wide path, no notification is sent before queuing.
            BackgroundJob.Enqueue("task-mining",
                () => MarkTasksByTemplate(null, null, logId, null, CancellationToken.None));

            // The message matches the project-wide one and omits the log id, so this entry names
            // only the owning project.
            await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Execute,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorderProject",
                ResourceId = project.Id.ToString(),
                Message = $"Starting action markup in project {project.Name}",
                Payload = new { ProjectName = project.Name }
            });
        }

    }
}
