/*
 * Links task recorders to OHS in two ways: each recorder gets its own department, position and
 * employee, or a group of recorders is moved into one department. Both methods load the recorders
 * through _dbContext and update them in memory. They save all changes with one SaveChangesAsync
 * call. Then they schedule the recorder department transfer job for five minutes later, notify the
 * calling user and write a success entry to the security log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.InputModels;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        /// <summary>
        /// Only recorders still in the NotLinkedToOhs state are loaded. Requested ids that are
        /// unknown or already linked find no match and are skipped without error.
        /// </summary>
        public async Task AutolinkOhsRecordersSubmit(List<LinkTaskRecorderToOhsRequest> linkModels, Guid userId, CancellationToken cancellationToken)
        {
            // Duplicate ids are removed only for the query. The loop still runs once per model, so
            // models A, A and B give resultCount 3, and the second A overwrites the first.
            var recordersIdsRequested = linkModels.Select(x => x.RecorderId).Distinct().ToList();
            var recorders = await _dbContext.TaskRecorders
                .Where(x => recordersIdsRequested.Contains(x.Id) && x.LinkedToOhsStatus == LinkedToOhsStatusType.NotLinkedToOhs)
                .ToListAsync(cancellationToken);
            // resultCount counts the models that were applied, and it goes into both the
            // notification title and the log message.
            var resultCount = 0;
            foreach (var model in linkModels)
            {
                var recorder = recorders.FirstOrDefault(x => x.Id == model.RecorderId);
                if (recorder != null)
                {
                    recorder.DepartmentId = model.DepartmentId;
                    recorder.Department = model.DepartmentValue;
                    recorder.PositionId = model.PositionId;
                    recorder.Position = model.PositionValue;
                    recorder.EmployeeId = model.EmployeeId;
                    recorder.Employee = model.EmployeeValue;
                    recorder.LinkedToOhsStatus = LinkedToOhsStatusType.LinkedToOhs;
                    resultCount++;
                }
            }
            // The save happens before the transfer job is scheduled, so the rows are written by
            // the time the job is queued.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _jobScheduler.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));

            List<Guid> usersIds = new() { userId };
            await _notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = NotificationType.TaskRecorderOhs,
                Title = $"{resultCount} recorders succesfully linked to OHS.",
                Description = "RecorderLinkedToOhs",
                ToUsers = usersIds
            });

            await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(Domain.TaskRecorder.Entities.TaskRecorder),
                Message = $"{resultCount} recorders succesfully linked to OHS."
            }, cancellationToken);
        }

        /// <summary>
        /// Moves every listed recorder into a single department, whatever its current link status,
        /// and returns the loaded entities with their saved changes.
        /// </summary>
        public async Task<List<Domain.TaskRecorder.Entities.TaskRecorder>> LinkTaskRecordersToOhsDepartment(LinkTaskRecordersToOhsDepartmentRequest request,
            Guid UserId, CancellationToken ct)
        {
            // This query has no status filter. Requested ids with no matching row are dropped.
            var currentTaskRecorders = await _dbContext.TaskRecorders
                .Where(x => request.RecorderIds.Contains(x.Id))
                .ToListAsync();
            foreach (var rc in currentTaskRecorders)
            {
                // A recorder whose department changes loses its position and employee. A recorder
                // already in that department keeps them.
                if (rc.DepartmentId != request.DepartmentId)
                {
                    if (!string.IsNullOrEmpty(rc.PositionId) || !string.IsNullOrEmpty(rc.Position))
                    {
                        // Position and employee are cleared to empty strings, not null.
                        rc.PositionId = "";
                        rc.Position = "";
                    }
                    if (!string.IsNullOrEmpty(rc.EmployeeId) || !string.IsNullOrEmpty(rc.Employee))
                    {
                        rc.EmployeeId = "";
                        rc.Employee = "";
                    }
                    rc.DepartmentId = request.DepartmentId;
                    rc.Department = request.DepartmentValue;
                }
                // The status is set even when the department did not change.
                rc.LinkedToOhsStatus = LinkedToOhsStatusType.LinkedToOhs;
            }
            await _dbContext.SaveChangesAsync();
            await _jobScheduler.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));
            List<Guid> usersIds = new() { UserId };
            // The title is left empty here, and the description carries the enum member's name
            // instead.
            await _notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = NotificationType.TaskRecorderOhs,
                Title = "",
                Description = TaskRecorderOhsUpdateType.RecordersLinkedToOhs.ToString(),
                ToUsers = usersIds
            });
            // The message lists only the ids of recorders that were found and updated.
            await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(Domain.TaskRecorder.Entities.TaskRecorder),
                Message = "Recorders with ids " + string.Join(", ", currentTaskRecorders.Select(r => r.Id)) + " linked to OHS."
            }, ct);
            return currentTaskRecorders;
        }
    }
}
