/*
 * Manages named groups of working programs through the EF Core context: it lists groups page by
 * page, creates, renames and deletes them, and assigns programs to a group. Each write method
 * first looks up the group, then changes tracked entities and saves them in one SaveChangesAsync
 * call. When a saved change touches working programs, it then schedules a transfer of working
 * programs to ClickHouse in ten minutes. It writes a success audit entry last. If the lookup or
 * the save throws, no transfer is scheduled and nothing is audited.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.DTOs.TaskMining;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.Shared;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public class WorkingProgramGroupService : IWorkingProgramGroupService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly ISecurityAuditService _auditService;
    private readonly IClickhouseTransferService _clickhouseTransferService;

    public WorkingProgramGroupService(
        PSDatabaseContext dbContext,
        ISecurityAuditService auditService,
        IClickhouseTransferService clickhouseTransferService)
    {
        _dbContext = dbContext;
        _auditService = auditService;
        _clickhouseTransferService = clickhouseTransferService;
    }

    public async Task AssignGroupToProgramsAsync(AssignGroupToProgramsRequest request)
    {
        // A missing group fails the call before any program is touched.
        WorkingProgramGroup? group = await _dbContext.WorkingProgramGroups
            .FirstOrDefaultAsync(x => x.Id == request.GroupId);

        if (group == null)
            throw new NotFoundException("Group not found.");

        // Ids with no matching program are skipped without error. An empty id list loads nothing,
        // but the save, the transfer and the audit still run.
        List<WorkingProgram> programs = await _dbContext.WorkingPrograms
            .Where(x => request.ProgramIds.Contains(x.Id))
            .ToListAsync();

        foreach (WorkingProgram program in programs)
        {
            program.Group = group;
        }

        await _dbContext.SaveChangesAsync();
        // Runs even when no program was matched, because it does not check the list's size.
        await _clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
        await _auditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Create,
            Resource = nameof(WorkingProgramGroup),
            ResourceId = group.Id.ToString(),
            ActionResult = AuditOperationResult.Success,
            Message = $"Group {group.Name} assigned to programs."
        });
    }
    
    public async Task<IEnumerable<WorkingProgramGroup>> GetWorkingProgramGroups(PaginationSearchRequest request)
    {
        IQueryable<WorkingProgramGroup> query = _dbContext.WorkingProgramGroups;
        // A null or empty key returns every group, unfiltered.
        if (!string.IsNullOrEmpty(request.SearchKey))
        {
            // Both sides are lowercased, so the match ignores case: the key "mail" matches a group
            // named "WebMail".
            query = query.Where(g => g.Name.ToLower().Contains(request.SearchKey.ToLower()));
        }

        // Names are sorted before paging so pages stay stable. Page is 1-based: Page 3 with
        // PageSize 20 skips 40 groups and takes the next 20.
        List<WorkingProgramGroup> groups = await  query.OrderBy(g=>g.Name).Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize).ToListAsync();

        return groups;
    }

    public async Task<WorkingProgramGroup> AddWorkingProgramGroup(WorkingProgramGroupInputRequest request)
    {
        // The returned entry is read only after the save, so the logged and returned group reflect
        // what was stored.
        var group = _dbContext.WorkingProgramGroups.Add(new()
        {
            Name = request.Name
        });
        await _dbContext.SaveChangesAsync();
        await _auditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Create,
            Resource = nameof(WorkingProgramGroup),
            ResourceId = group.Entity.Id.ToString(),
            ActionResult = AuditOperationResult.Success,
            Message = $"Group {group.Entity.Name} created"
        });
        return group.Entity;
    }

    public async Task<WorkingProgramGroup> UpdateWorkingProgramGroup(WorkingProgramGroupDto groupDto)
    {
        WorkingProgramGroup? group = await _dbContext.WorkingProgramGroups.FirstOrDefaultAsync(x => x.Id == groupDto.Id);
        if (group == null)
            throw new NotFoundException("Group not found.");
        // Checked before the rename. A group that no program uses is renamed without scheduling a
        // transfer.
        var isUpdated = await _dbContext.WorkingPrograms.AnyAsync(p => p.Group!.Id == groupDto.Id);
        group.Name = groupDto.Name;
        await _dbContext.SaveChangesAsync();
        if (isUpdated)
        {
            await _clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
        }
        await _auditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            Resource = nameof(WorkingProgramGroup),
            ResourceId = group.Id.ToString(),
            ActionResult = AuditOperationResult.Success,
            Message = $"Group {group.Name} updated"
        });
        return group;
    }

    public async Task DeleteWorkingProgramGroup(Guid Id)
    {
        WorkingProgramGroup? group = await _dbContext.WorkingProgramGroups.FirstOrDefaultAsync(x => x.Id == Id);
        if (group == null)
            throw new NotFoundException("Group not found.");

        // Group is included so each program's reference is loaded before it is cleared below.
        List<WorkingProgram>? programs = await _dbContext.WorkingPrograms
            .Include(p=>p.Group)
            .Where(p => p.Group!.Id == Id)
            .ToListAsync();

        var isUpdated = false;
        if (programs is not null)
        {
            isUpdated = programs.Any();
            foreach (WorkingProgram program in programs)
            {
                // Programs are detached from the group before it is removed. Detaching and
                // deleting are committed together by the single save that follows.
                program.Group = null;
            }
        }
        
        _dbContext.WorkingProgramGroups.Remove(group);
        await _dbContext.SaveChangesAsync();
        // A transfer is scheduled only when at least one program lost its group. Deleting an empty
        // group just logs.
        if (isUpdated)
        {
            await _clickhouseTransferService.ScheduleTransferWorkingPrograms(TimeSpan.FromMinutes(10));
        }

        await _auditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            Resource = nameof(WorkingProgramGroup),
            ResourceId = group.Id.ToString(),
            ActionResult = AuditOperationResult.Success,
            Message = $"Group {group.Name} deleted"
        });
    }
}
