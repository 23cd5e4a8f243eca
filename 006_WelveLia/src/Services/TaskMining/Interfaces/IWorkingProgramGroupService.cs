/*
 * Maintains working program groups: search listing with pagination, adding, updating from a DTO,
 * deleting by Guid, and assigning a group to programs.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.Shared;
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IWorkingProgramGroupService
{
    Task AssignGroupToProgramsAsync(AssignGroupToProgramsRequest request);
    Task<IEnumerable<WorkingProgramGroup>> GetWorkingProgramGroups(PaginationSearchRequest request);

    /// <summary>
    /// Add and update return a nullable group, so callers must handle null.
    /// </summary>
    Task<WorkingProgramGroup?> AddWorkingProgramGroup(WorkingProgramGroupInputRequest request);

    Task<WorkingProgramGroup?> UpdateWorkingProgramGroup(WelveLia.DTOs.TaskMining.WorkingProgramGroupDto groupDto);

    Task DeleteWorkingProgramGroup(Guid Id);
}
