/*
 * Clears the OHS link on task recorders in two ways: unlinking chosen recorders by id, or breaking
 * the link of every linked recorder that holds a given position id. Each path loads the matching
 * recorders, edits them in memory, and saves them in one call on the shared context. It then sends
 * one notification to the given user and writes a success audit entry that lists the affected ids.
 * Only the unlink-by-id path schedules the department transfer job.
 */
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Domain.Core.Audit.Enums;


namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        async Task<List<WelveLia.Domain.TaskRecorder.Entities.TaskRecorder>> ITaskRecorderService.UnlinkTaskRecordersFromOhsAsync(WelveLia.InputModels.TaskRecorder.UnlinkTaskRecordersFromOhsRequest request, Guid UserId, CancellationToken cancellationToken)
        {
            // Ids with no matching row are simply absent from the result. An empty id list still
            // leads to a notification and an audit entry with no ids.
            var recorders = await this._context.TaskRecorders.Where(x => request.RecorderIds.Contains(x.Id)).ToListAsync();

            foreach (var recorder in recorders)
            {
                // Names and ids are set to empty strings, not null.
                recorder.LinkedToOhsStatus = WelveLia.Domain.TaskRecorder.Enums.LinkedToOhsStatusType.NotLinkedToOhs;
                recorder.Department = "";
                recorder.Position = "";
                recorder.Employee = "";

                recorder.DepartmentId = "";
                recorder.PositionId = "";
                recorder.EmployeeId = "";
            }

            await this._context.SaveChangesAsync();

            // The job is scheduled only after the save, with a five-minute delay.
            await this._jobScheduler.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));

            await this._notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = WelveLia.Domain.Common.Enums.NotificationType.TaskRecorderOhs,
                Title = request.RecorderIds.Count == 1 ? recorders.FirstOrDefault()?.Name ?? "" : "",
                Description = request.RecorderIds.Count != 1 ? WelveLia.Domain.TaskRecorder.Enums.TaskRecorderOhsUpdateType.RecordersUnlinkedFromOhs.ToString() : WelveLia.Domain.TaskRecorder.Enums.TaskRecorderOhsUpdateType.RecorderUnlinkedFromOhs.ToString(),
                ToUsers = new List<Guid>() { UserId }
            });

            await this._securityAuditService.LogInfo<LoggableAction>(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorder",
                Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} unlinked from OHS."
            }, cancellationToken);

            return recorders;
        }

        /// <summary>
        /// Targets recorders with any status other than NotLinkedToOhs and a matching position id.
        /// Unlike the unlink path, it clears only PositionId and marks the status as OhsLinkBroken.
        /// </summary>
        private async Task BreakOhsLinking(string positionId, Guid UserId)
        {
            var recorders = await this._context.TaskRecorders.Where(x => x.LinkedToOhsStatus != WelveLia.Domain.TaskRecorder.Enums.LinkedToOhsStatusType.NotLinkedToOhs && x.PositionId == positionId).ToListAsync();

            foreach (var recorder in recorders)
            {
                recorder.PositionId = "";
                recorder.LinkedToOhsStatus = WelveLia.Domain.TaskRecorder.Enums.LinkedToOhsStatusType.OhsLinkBroken;
            }

            await this._context.SaveChangesAsync();

            // Title and plural description are fixed, even when zero or one recorder matched.
            await this._notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = WelveLia.Domain.Common.Enums.NotificationType.TaskRecorderOhs,
                Title = "",
                Description = WelveLia.Domain.TaskRecorder.Enums.TaskRecorderOhsUpdateType.RecordersUnlinkedFromOhs.ToString(),
                ToUsers = new List<Guid>() { UserId }
            });

            // No cancellation token is passed in, so the audit call cannot be cancelled.
            await this._securityAuditService.LogInfo<LoggableAction>(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorder",
                Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} link to OHS is broken."
            }, CancellationToken.None);
        }
    }
}
