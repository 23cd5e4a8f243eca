/*
 * Propagates a changed OHS employee or position onto the task recorders that are linked to OHS and
 * still carry it. Each method picks the id to search by, loads the matching linked recorders,
 * overwrites their stored id and display text, and saves them all in one call. Only after that
 * save returns does it notify the single given user and write a security log entry listing the
 * touched recorder ids. Employee and position follow the same steps on different fields.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;

using WelveLia.InputModels;

using QLicenseCore;

using WelveLia.Common;
using WelveLia.Models;
using WelveLia.Models.Audit;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using Microsoft.EntityFrameworkCore.Storage;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        public async Task UpdateCurrentEmployeeForRecorders(string employeeId, string employeeValue, Guid UserId, string oldId = null)
        {
            // Searches by oldId when one is given, so a renamed id can still be found. With
            // employeeId "E2" and oldId "E1", recorders holding "E1" are loaded and rewritten to
            // "E2". Without oldId, only the display text is refreshed.
            var searchId = employeeId;
            if (!string.IsNullOrEmpty(oldId))
            {
                searchId = oldId;
            }
            // Recorders not linked to OHS are left unchanged even if they hold the same id.
            var recorders = await _context.TaskRecorders.Where(recorder => recorder.LinkedToOhsStatus == LinkedToOhsStatusType.LinkedToOhs && recorder.EmployeeId == searchId).ToListAsync();
            foreach (var recorder in recorders)
            {
                // Both the id and the display value are overwritten, so after the loop every
                // loaded recorder holds employeeId and employeeValue.
                if (recorder.EmployeeId != employeeId)
                {
                    recorder.EmployeeId = employeeId;
                }
                if (recorder.Employee != employeeValue)
                {
                    recorder.Employee = employeeValue;
                }
            }

            // If saving throws, the exception ends the method before any notification or log entry
            // is made.
            await _context.SaveChangesAsync();

            var toUserIds = new List<Guid> { UserId };

            // Sent even when no recorder matched; the description carries the update kind as its
            // enum name.
            await _notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = NotificationType.TaskRecorderOhs,
                Title = "",
                Description = TaskRecorderOhsUpdateType.RecordersOhsDataUpdated.ToString(),
                ToUsers = toUserIds
            });

            // The id list is empty when no recorder matched.
            await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorder",
                Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} OHS employee updated."
            });
        }

        public async Task UpdateCurrentPositionForRecorders(string positionId, string positionValue, Guid UserId, string oldId = null)
        {
            var searchId = positionId;
            if (!string.IsNullOrEmpty(oldId))
            {
                searchId = oldId;
            }
            // Same rules as the employee search: only recorders linked to OHS, matched on oldId
            // when given, else on positionId.
            var recorders = await _context.TaskRecorders.Where(recorder => recorder.LinkedToOhsStatus == LinkedToOhsStatusType.LinkedToOhs && recorder.PositionId == searchId).ToListAsync();
            foreach (var recorder in recorders)
            {
                if (recorder.PositionId != positionId)
                {
                    recorder.PositionId = positionId;
                }
                if (recorder.Position != positionValue)
                {
                    recorder.Position = positionValue;
                }
            }

            await _context.SaveChangesAsync();

            var toUserIds = new List<Guid> { UserId };

            await _notificationService.AddNotification(new NotificationCreateRequest
            {
                Type = NotificationType.TaskRecorderOhs,
                Title = "",
                Description = TaskRecorderOhsUpdateType.RecordersOhsDataUpdated.ToString(),
                ToUsers = toUserIds
            });

            await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorder",
                Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} OHS position updated."
            });
        }
    }
}
