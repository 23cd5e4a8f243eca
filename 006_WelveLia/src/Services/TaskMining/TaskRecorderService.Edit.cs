/*
 * Edits a task recorder and copies its tick-mode and dark-recorder flags onto its linked monitors.
 * It then saves, pushes the updated view model to any connected client over SignalR, and writes
 * one security audit entry per monitor plus one for the recorder. A second method moves OHS-linked
 * recorders to a new department id and name, then schedules a delayed department transfer,
 * notifies the requesting user and audits the ids.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using Hangfire.Common;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Common.Helpers;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Constants;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Extensions;
using WelveLia.Helpers;
using WelveLia.Hubs;
using WelveLia.InputModels;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models;
using WelveLia.Models.Audit;
using WelveLia.PmmTools;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.SerializationTypes;
using WelveLia.ViewModels;
using WelveLia.ViewModels.TaskRecorder;
using WelveLia.Domain.TaskRecorder;
using ChangedParameterRecord = WelveLia.SerializationTypes.ChangedParameterRecord;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService : ITaskRecorderService
{
    public async Task<TaskRecorder> EditTaskRecorder(TaskRecorder taskRecorder)
    {
        // Query filters are ignored, so recorders hidden by global filters can still be edited. An
        // unknown id throws NotFoundException.
        var recorder = await _context.TaskRecorders.Include(x => x.LinkedMonitors).IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == taskRecorder.Id) ?? throw new NotFoundException("Recorder not found");

        // Compared before the stored values are overwritten. Only a name change schedules the
        // department transfer, delayed five minutes.
        if (taskRecorder.Name != recorder.Name)
        {
            await _clickhouseTransferService.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));
        }
        
        // The diff is taken before UpdateValidation runs so the audit keeps the old values. Only
        // these four properties appear in the main log.
        var changes = recorder.GetChangesForProperties<TaskRecorder>(taskRecorder, r => r.Name, r => r.Description, r => r.IsTickModeEnabled, r => r.IsDarkRecorderEnabled);
        
        recorder.UpdateValidation(taskRecorder);
        recorder.UpdatedAt = _dateTimeProvider.UtcNow;
        
        // Keyed by monitor id. Each entry holds only the two flag diffs, captured before the
        // assignments below overwrite them.
        var linkedUpdateChanges = new Dictionary<int, List<ChangedParameterRecord>>();
        foreach (var linkedMonitor in recorder.LinkedMonitors)
        {
            linkedUpdateChanges[linkedMonitor.Id] = linkedMonitor.GetChangesForProperties<TaskRecorder>(taskRecorder, r => r.IsTickModeEnabled, r => r.IsDarkRecorderEnabled);
            linkedMonitor.IsDarkRecorderEnabled = taskRecorder.IsDarkRecorderEnabled;
            linkedMonitor.IsTickModeEnabled = taskRecorder.IsTickModeEnabled;
        }
        
        // Update marks the recorder and its reachable linked monitors as modified, so one save
        // persists the flag copies too.
        _context.TaskRecorders.Update(recorder);
        await _context.SaveChangesAsync();

        // When nothing matches, FirstOrDefault returns a default pair whose Value is null, hence
        // the null check. The Key is the SignalR connection id, and only the first matching
        // connection is notified.
        var connectedRecorder = _recordersService.ConnectedRecorders.FirstOrDefault(x => x.Value.RecorderId == recorder.Id);
        if (connectedRecorder.Value is not null)
        {
            await _notificationHubContext.Clients.Client(connectedRecorder.Key).SendAsync("RecorderInfoUpdated", _mapper.Map<TaskRecorderViewModel>(recorder));
        }

        foreach (var linkedMonitor in recorder.LinkedMonitors)
        {
            var connectedRecorderForLinkedMonitor = _recordersService.ConnectedRecorders.FirstOrDefault(x => x.Value.RecorderId == linkedMonitor.Id);
            if (connectedRecorderForLinkedMonitor.Value is not null)
            {
                await _notificationHubContext.Clients.Client(connectedRecorderForLinkedMonitor.Key).SendAsync("RecorderInfoUpdated", _mapper.Map<TaskRecorderViewModel>(linkedMonitor));
            }
            
            // An entry was added for every linked monitor above, so each monitor gets an audit
            // entry, even with an empty change list.
            if (linkedUpdateChanges.TryGetValue(linkedMonitor.Id, out var changesForLinkedMonitor))
            {
                // Each change reads like "IsTickModeEnabled from False to True"; the lines are
                // joined with newlines.
                var changesToLog = changesForLinkedMonitor.Select(x => $"{x.ParameterName} from {x.OldValue} to {x.NewValue}").ToArray();
                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "TaskRecorder",
                    ResourceId = linkedMonitor.Id.ToString(),
                    Message = $"Updating monitor. GuidIdentifier: {linkedMonitor.GuidIdentifier}. " +
                              $"Changes: {string.Join('\n', changesToLog)}",
                    Payload = new
                    {
                        Name = linkedMonitor.Name
                    }
                });
            }
        }
        
        // ResourceId and Payload use the incoming object, so the payload shows the new name, while
        // GuidIdentifier comes from the stored entity.
        var changesToMainLog = changes.Select(x => $"{x.ParameterName} from {x.OldValue} to {x.NewValue}").ToArray();
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "TaskRecorder",
            ResourceId = taskRecorder.Id.ToString(),
            Message = $"Updating monitor. GuidIdentifier: {recorder.GuidIdentifier}. " +
                      $"Changes: {string.Join('\n', changesToMainLog)}",
            Payload = new
            {
                Name = taskRecorder.Name
            }
        });
        

        // Returns the tracked entity with the saved values, not the input object.
        return recorder;
    }

    public async Task UpdateRecorderDepartmentOhs(string departmentId, string departmentValue, Guid UserId, string? oldId = null)
    {
        // With oldId set, recorders are found under the old id and moved to departmentId. For
        // example, oldId "A" and departmentId "B" move OHS-linked recorders from "A" to "B".
        // Otherwise only the department name is refreshed.
        var searchId = departmentId;
        if (!string.IsNullOrEmpty(oldId))
        {
            searchId = oldId;
        }
        var recorders = await _context.TaskRecorders.Where(recorder => recorder.LinkedToOhsStatus == LinkedToOhsStatusType.LinkedToOhs && recorder.DepartmentId == searchId).ToListAsync();
        foreach (var recorder in recorders)
        {
            // These checks leave unchanged properties unmodified, so EF Core writes only real
            // changes.
            if (recorder.DepartmentId != departmentId)
            {
                recorder.DepartmentId = departmentId;
            }
            if (recorder.Department != departmentValue)
            {
                recorder.Department = departmentValue;
            }
        }
        // Runs even when no recorder matched. The transfer, notification and audit still follow.
        await _context.SaveChangesAsync();
        await _clickhouseTransferService.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));
        
        // The notification has an empty title and carries the enum member name as its description.
        await _notificationService.AddNotification(new NotificationCreateRequest()
        {
            ToUsers = [UserId],
            Type = NotificationType.TaskRecorderOhs,
            Title = "",
            Description = TaskRecorderOhsUpdateType.RecordersOhsDataUpdated.ToString()
        });
        
        // The ids are comma-joined. With no matches, the message lists no ids.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "TaskRecorder",
            Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} " +
                      $"OHS department updated."
        });
    }
}
