/*
 * Two private helpers of the task recorder service that change recorder state through the shared
 * _dbContext and record the change in the security audit log. UpdateDarkRecorderModeAsync loads
 * the selected recorders together with their linked monitors. It switches the licensed ones to one
 * of three modes and writes one audit entry per licensed recorder before a single save.
 * UnlinkFromOHSAsync finds recorders linked to OHS, narrowed by department, position and
 * optionally employee, and clears their link fields. It saves, then notifies the calling user and
 * writes one audit entry.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.SerializationTypes;
using WelveLia.Shared;
using WelveLia.Shared.Extensions;
using Mapster;
using MapsterMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderService : ITaskRecorderService
    {
        #region Private Methods

        private async Task<List<TaskRecorder>> UpdateDarkRecorderModeAsync(BatchUpdateTaskRecordersInput input)
        {
            // IgnoreQueryFilters drops the model's global filters, so recorders those filters
            // would hide are still loaded when their ids are requested.
            var recorders = await _dbContext.TaskRecorders
                .Where(x => input.TaskRecordersIds.Contains(x.Id))
                .Include(x => x.LinkedMonitors)
                .IgnoreQueryFilters()
                .ToListAsync();

            // Flattens each recorder followed by its linked monitors; ids {1,2} with recorder 1
            // linked to monitor 3 give [1,3,2]. A monitor reached twice is processed twice, and
            // its second audit entry lists no changes.
            var allRecorders = recorders.SelectMany(x => new[] { x }.Concat(x.LinkedMonitors)).ToList();

            // Values are stored as bool.ToString(), so they read "True" or "False".
            void AddChange(List<ChangedParameterRecord> changes, string parameterName, bool oldValue, bool newValue)
            {
                changes.Add(new ChangedParameterRecord
                {
                    ParameterName = parameterName,
                    OldValue = oldValue.ToString(),
                    NewValue = newValue.ToString()
                });
            }

            // With no mode given, no flag changes, but the save still runs and the recorders are
            // still returned.
            if (input.DarkRecorderMode.HasValue)
            {
                // Unlicensed recorders and monitors are skipped without an audit entry.
                foreach (var recorder in allRecorders.Where(r => r.IsDarkRecorderLicensed))
                {
                    var changes = new List<ChangedParameterRecord>();
                    // Off clears both flags, Tick enables only tick mode and Universal enables
                    // only the dark recorder. A change is recorded only when a flag really flips,
                    // while the assignments below run unconditionally.
                    switch (input.DarkRecorderMode.Value)
                    {
                        case DarkRecorderMode.Off:
                            if (recorder.IsDarkRecorderEnabled)
                            {
                                AddChange(changes, "IsDarkRecorderEnabled", recorder.IsDarkRecorderEnabled, false);
                            }
                            if (recorder.IsTickModeEnabled)
                            {
                                AddChange(changes, "IsTickModeEnabled", recorder.IsTickModeEnabled, false);
                            }
                            recorder.IsDarkRecorderEnabled = false;
                            recorder.IsTickModeEnabled = false;
                            break;
                        case DarkRecorderMode.Tick:
                            if (recorder.IsDarkRecorderEnabled)
                            {
                                AddChange(changes, "IsDarkRecorderEnabled", recorder.IsDarkRecorderEnabled, false);
                            }
                            if (!recorder.IsTickModeEnabled)
                            {
                                AddChange(changes, "IsTickModeEnabled", recorder.IsTickModeEnabled, true);
                            }
                            recorder.IsDarkRecorderEnabled = false;
                            recorder.IsTickModeEnabled = true;
                            break;
                        case DarkRecorderMode.Universal:
                            if (!recorder.IsDarkRecorderEnabled)
                            {
                                AddChange(changes, "IsDarkRecorderEnabled", recorder.IsDarkRecorderEnabled, true);
                            }
                            if (recorder.IsTickModeEnabled)
                            {
                                AddChange(changes, "IsTickModeEnabled", recorder.IsTickModeEnabled, false);
                            }
                            recorder.IsDarkRecorderEnabled = true;
                            recorder.IsTickModeEnabled = false;
                            break;
                    }

                    // Gives text such as "IsDarkRecorderEnabled from False to True".
                    var changeDescriptions = changes.Select(x => $"{x.ParameterName} from {x.OldValue} to {x.NewValue}").ToArray();

                    // Logged for every licensed recorder, even when its change list is empty; the
                    // descriptions are joined with newlines.
                    await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
                    {
                        Action = LoggableAction.Update,
                        ActionResult = AuditOperationResult.Success,
                        Resource = "TaskRecorder",
                        ResourceId = recorder.Id.ToString(),
                        Message = $"Updating monitor. GuidIdentifier: {recorder.GuidIdentifier}. " + $"Changes: {string.Join('\n', changeDescriptions)}",
                        Payload = new { RecorderName = recorder.Name }
                    });
                }
            }

            // A single save covers all entities, and it runs after the audit entries have already
            // been written.
            await _dbContext.SaveChangesAsync();

            // Only the directly selected recorders are returned, not the monitors added to
            // allRecorders.
            return recorders;
        }

        /// <summary>
        /// UserId is used only as the notification recipient.
        /// </summary>
        private async Task UnlinkFromOHSAsync(string departmentId, string positionId, string? employeeId, Guid UserId)
        {
            IQueryable<TaskRecorder> query = _dbContext.TaskRecorders.Where(recorder => recorder.LinkedToOhsStatus == LinkedToOhsStatusType.LinkedToOhs);
            TaskRecorderOhsUpdateType updateType;
            string description;
            // Filtering happens only when both department and position are non-empty. If either is
            // missing, every OHS-linked recorder is unlinked, and employeeId is then ignored.
            if (!string.IsNullOrEmpty(departmentId) && !string.IsNullOrEmpty(positionId))
            {
                query = query.Where(recorder => recorder.DepartmentId == departmentId && recorder.PositionId == positionId);
                if (!string.IsNullOrEmpty(employeeId))
                {
                    query = query.Where(recorder => recorder.EmployeeId == employeeId);
                }

                updateType = TaskRecorderOhsUpdateType.RecordersUnlinkedFromOhs;
                description = "Ohs entries moved. Recorders link to OHS is broken.";
            }
            else
            {
                updateType = TaskRecorderOhsUpdateType.RecordersUnlinkedFromOhs;
                description = "All recorders link to OHS is broken.";
            }

            // Both branches set the same update type; only the audit description differs.
            var recorders = await query.ToListAsync();

            // With no matching recorders, nothing is saved, notified or audited.
            if (recorders.Count == 0)
            {
                return;
            }

            foreach (var recorder in recorders)
            {
                // Link fields are reset to empty strings rather than null.
                recorder.LinkedToOhsStatus = LinkedToOhsStatusType.NotLinkedToOhs;
                recorder.DepartmentId = "";
                recorder.PositionId = "";
                recorder.EmployeeId = "";
            }

            await _dbContext.SaveChangesAsync();

            List<Guid> messageToUsers = new List<Guid>() { UserId };
            // The notification carries the update type's name as its description and an empty
            // title.
            await _notificationService.AddNotification(new(){
                Type = NotificationType.TaskRecorderOhs,
                Title = "",
                Description = updateType.ToString(),
                ToUsers = messageToUsers
            });

            // One entry covers the whole batch and carries no ResourceId.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "TaskRecorder",
                Message = description,
            });
        }

        #endregion
    }

}
