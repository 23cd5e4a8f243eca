/*
 * Links a task recorder to department, position and employee values and marks it linked, or finds
 * every linked recorder with a given department or employee id, clears that id and marks the link
 * broken. Each method saves through the shared context before its follow-up steps. The link and
 * department paths then schedule a transfer of recorder departments five minutes out and notify
 * the calling user. All three paths write a security audit entry.
 */
using EntityFrameworkCore.Triggered;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using System.Linq.Expressions;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService : ITaskRecorderService
{
    /// <summary>
    /// Overwrites all six department, position and employee fields from the request, so a null
    /// request field clears the stored one, and sets the status to linked whatever it was before.
    /// </summary>
    public async Task<TaskRecorder> LinkTaskRecorderToOhsOrDomain(WelveLia.InputModels.TaskRecorder.LinkTaskRecorderToOhsRequest request, Guid UserId, CancellationToken cancellationToken = default)
    {
        var recorder = await context.TaskRecorders.FirstOrDefaultAsync(r => r.Id == request.RecorderId);

        // An unknown recorder id throws NotFoundException before anything is saved, scheduled or
        // notified.
        if (recorder == null)
        {
            throw new NotFoundException("Recorder not found");
        }

        recorder.DepartmentId = request.DepartmentId;
        recorder.Department = request.DepartmentValue;
        recorder.PositionId = request.PositionId;
        recorder.Position = request.PositionValue;
        recorder.EmployeeId = request.EmployeeId;
        recorder.Employee = request.EmployeeValue;
        recorder.LinkedToOhsStatus = LinkedToOhsStatusType.LinkedToOhs;

        // The save comes before scheduling, notifying and auditing, so if one of those fails the
        // link is still stored.
        await context.SaveChangesAsync();

        await _clickhouseTransferService.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));

        List<Guid> toUsers = [UserId];

        await notificationService.AddNotification(new NotificationCreateRequest()
        {
            Type = NotificationType.TaskRecorderOhs,
            Title = recorder.Name,
            Description = TaskRecorderOhsUpdateType.RecorderLinkedToOhs.ToString(),
            ToUsers = toUsers
        });

        await securityAuditService.LogInfo<LoggableAction>(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(TaskRecorder),
            Message = $"Recorder {recorder.Name} linked to OHS."
        }, cancellationToken);

        return recorder;
    }

    public async Task BreakOhsLinkForRecordersWithDepartment(string departmentId, Guid UserId)
    {
        // The filter also matches recorders already marked OhsLinkBroken, as long as they still
        // carry this department id.
        var recorders = await context.TaskRecorders
            .Where(r => r.LinkedToOhsStatus != LinkedToOhsStatusType.NotLinkedToOhs && r.DepartmentId == departmentId)
            .ToListAsync();

        foreach (var r in recorders)
        {
            // Setting an empty string means these recorders no longer match this department id, so
            // calling again with the same id finds none of them.
            r.DepartmentId = "";
            r.LinkedToOhsStatus = LinkedToOhsStatusType.OhsLinkBroken;
        }

        await context.SaveChangesAsync();

        await _clickhouseTransferService.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));

        List<Guid> toUsers = [UserId];

        // This notification and the audit entry are sent even when no recorder matched; the audit
        // message then lists no ids.
        await notificationService.AddNotification(new NotificationCreateRequest()
        {
            Type = NotificationType.TaskRecorderOhs,
            Title = "",
            Description = TaskRecorderOhsUpdateType.RecorderUnlinkedFromOhs.ToString(),
            ToUsers = toUsers
        });

        await securityAuditService.LogInfo<LoggableAction>(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(TaskRecorder),
            Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} link to OHS is broken."
        });
    }

    /// <summary>
    /// Works like the department variant, but it schedules no transfer and sends no notification.
    /// </summary>
    public async Task BreakOhsLinkForRecordersWithEmployee(string employeeId)
    {
        var recorders = await context.TaskRecorders
            .Where(r => r.LinkedToOhsStatus != LinkedToOhsStatusType.NotLinkedToOhs && r.EmployeeId == employeeId)
            .ToListAsync();

        foreach (var r in recorders)
        {
            // The employee id is cleared, but the department and position fields keep their
            // values.
            r.EmployeeId = "";
            r.LinkedToOhsStatus = LinkedToOhsStatusType.OhsLinkBroken;
        }

        await context.SaveChangesAsync();

        await securityAuditService.LogInfo<LoggableAction>(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(TaskRecorder),
            Message = $"Recorders with ids {string.Join(", ", recorders.Select(r => r.Id))} link to OHS is broken."
        });
    }
}
