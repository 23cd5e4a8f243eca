/*
 * Maintains the links between working programs and OHS departments: it links a batch of programs
 * to a set of departments, renames or re-keys one department, unlinks one department, and clears
 * all links. Each method loads programs with their Departments collection included, so that the
 * change tracker can rewrite the join rows, and then saves. Each method that changes data then
 * schedules a ClickHouse transfer of working programs ten minutes later and writes a security
 * audit entry. Two methods also notify the calling user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using WelveLia.DTOs.TaskMining;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Services.TaskMining;

public class WorkingProgramOhsService(
    PSDatabaseContext dbContextInstance,
    ILogger<WorkingProgramOhsService> logger,
    ISecurityAuditService securityAuditService,
    INotificationService notificationService,
    IClickhouseTransferService clickhouseTransferService)
    : IWorkingProgramOhsService
{
    /// <summary>
    /// Replaces rather than adds: each found program ends with exactly the requested departments.
    /// Program ids with no match are skipped, so the returned list holds only the programs that
    /// were found.
    /// </summary>
    public async Task<List<WorkingProgram>> BatchLinkProgramsToOhsAsync(BatchLinkWorkingProgramsToOhsRequest request, Guid UserId)
    {
        var programs = await dbContextInstance.WorkingPrograms
            .Include(p => p.Departments)
            .Include(p => p.Group)
            .Where(p => request.ProgramIds.Contains(p.Id))
            .ToListAsync();

        // Request departments whose ids are already stored are reused as stored, so a different
        // name sent for them is not applied.
        var requestDepartmentIds = request.Departments.Select(d => d.Id).ToList();
        var existingDepartments = await dbContextInstance.WorkingProgramDepartments
            .Where(wpd => requestDepartmentIds.Contains(wpd.Id))
            .ToListAsync();

        // Only ids that are not yet stored become new entities. For example, with request ids A
        // and B and only A stored, B is created and the final list is [A, B].
        var newDepartments = request.Departments
            .Where(d => !existingDepartments.Select(exd => exd.Id).Contains(d.Id))
            .Select(d => new WorkingProgramDepartment { Id = d.Id, Name = d.Name })
            .ToList();

        var finalDepartmentsList = existingDepartments.Concat(newDepartments).ToList();

        foreach (WorkingProgram program in programs)
        {
            // Clearing first is what makes this a replacement; because Departments was included,
            // EF deletes the old join rows on save.
            program.Departments.Clear();

            foreach (var dept in finalDepartmentsList)
            {
                program.Departments.Add(dept);
            }
        }

        // A single save inserts the new departments together with all the new join rows.
        await dbContextInstance.SaveChangesAsync();
        await clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(WorkingProgram),
            Message = "Working programs linked to OHS."
        });

        return programs;
    }

    /// <summary>
    /// With oldId set, the department keyed oldId is replaced by a new one keyed departmentId;
    /// without it, only the name of departmentId changes. If no department matches, nothing is
    /// saved, scheduled, audited or sent.
    /// </summary>
    public async Task UpdateProgramsOhsDepartmentAsync(string departmentId, string departmentValue, Guid UserId, string? oldId = null)
    {
        // For example, departmentId "D2" with oldId "D1" looks up D1 and later relinks its
        // programs to D2.
        string searchId = departmentId;
        if (!string.IsNullOrEmpty(oldId))
        {
            searchId = oldId;
        }

        WorkingProgramDepartment? workingProgramDepartment = await dbContextInstance.WorkingProgramDepartments
            .FirstOrDefaultAsync(d => d.Id == searchId);

        if (workingProgramDepartment is not null)
        {
            // The transaction keeps the removal of the old department and the relinking together.
            // On an exception it logs and rolls back without rethrowing, so the caller returns
            // normally.
            await using IDbContextTransaction transaction = await dbContextInstance.Database.BeginTransactionAsync();
            try
            {
                if (!string.IsNullOrEmpty(oldId))
                {
                    var newDepartment = new WorkingProgramDepartment
                    {
                        Id = departmentId,
                        Name = departmentValue
                    };
                    // Programs are loaded before the old department is removed, so that their
                    // collections can be rewired to the new entity.
                    List<WorkingProgram> returnObj  = await dbContextInstance.WorkingPrograms
                        .Include(p => p.Departments)
                        .Where(p => p.Departments.Contains(workingProgramDepartment))
                        .ToListAsync();

                    // A key cannot change in place, so the old row is deleted and a new row is
                    // added under the new id.
                    dbContextInstance.Remove(workingProgramDepartment);

                    foreach (WorkingProgram program in returnObj)
                    {
                        program.Departments.Remove(workingProgramDepartment);
                        program.Departments.Add(newDepartment);
                    }

                    await dbContextInstance.SaveChangesAsync();
                }
                else
                {
                    workingProgramDepartment.Name = departmentValue;
                    await dbContextInstance.SaveChangesAsync();
                }

                // The transfer, audit and notification below run only after the commit.
                transaction.Commit();

                await clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
                await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Success,
                    Resource = nameof(WorkingProgram),
                    Message = "OHS data in working programs updated."
                });

                // Only the calling user is notified, and the description carries the enum member
                // name as text.
                await notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = Domain.Common.Enums.NotificationType.TaskRecorderOhs,
                    Title = string.Empty,
                    Description = TaskRecorderOhsUpdateType.WorkingProgramsOhsDataUpdated.ToString(),
                    ToUsers = [UserId]
                });
            }
            catch (Exception e)
            {
                logger.LogError("Update WorkingProgramDepartment transaction failed. {Message}", e.Message);
                transaction.Rollback();
            }
        }
    }

    /// <summary>
    /// Removes the department from every program that holds it, then deletes the department row.
    /// Even when nothing matches, it still saves, schedules and audits with an empty id list.
    /// </summary>
    public async Task UnlinkProgramsFromOhsDepartmentByIdAsync(string departmentId, Guid UserId)
    {
        var programs = await dbContextInstance.WorkingPrograms
            .Include(p => p.Departments)
            .Where(p => p.Departments.Any(d => d.Id == departmentId))
            .ToListAsync();

        foreach (WorkingProgram program in programs)
        {
            program.Departments.RemoveAll(d => d.Id == departmentId);
        }

        var departmentToRemove = await dbContextInstance.WorkingProgramDepartments
            .FirstOrDefaultAsync(d => d.Id == departmentId);
        if (departmentToRemove is not null)
        {
            dbContextInstance.WorkingProgramDepartments.Remove(departmentToRemove);
        }

        await dbContextInstance.SaveChangesAsync();
        await clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(WorkingProgram),
            Message = $"Working programs with ids {string.Join(", ", programs.Select(p => p.Id))} unlinked from OHS department."
        });
    }

    /// <summary>
    /// Clears the links of every program and then deletes every department row.
    /// </summary>
    public async Task UnlinkAllProgramsFromOhs(Guid UserId)
    {
        var programs = await dbContextInstance.WorkingPrograms
            .Include(p => p.Departments)
            .ToListAsync();

        foreach (var program in programs)
        {
            // Assigning an empty collection to tracked programs whose Departments were loaded
            // makes EF remove their join rows on save.
            program.Departments = [];
        }

        // This save removes the join rows before the bulk delete below, which goes straight to the
        // database without the change tracker.
        await dbContextInstance.SaveChangesAsync();

        // This runs as its own statement right away, after the cleared links are saved above.
        await dbContextInstance.WorkingProgramDepartments.ExecuteDeleteAsync();
        await clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));

        // The calling user is the only receiver.
        var receivers = new List<Guid> { UserId };
        await notificationService.AddNotification(new NotificationCreateRequest
        {
            Type = Domain.Common.Enums.NotificationType.TaskRecorderOhs,
            Title = string.Empty,
            Description = TaskRecorderOhsUpdateType.WorkingProgramsUnlinkedFromOhs.ToString(),
            ToUsers = receivers
        });

        await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(WorkingProgram),
            Message = "Organizational structure deleted. All Working programs unlinked from OHS."
        });
    }
}
