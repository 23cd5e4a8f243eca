/*
 * Links working programs to OHS departments: batch linking, updating a department's id and value
 * with an optional oldId, unlinking by department and unlinking all; each call takes a UserId.
 */
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IWorkingProgramOhsService
{
    Task<List<WorkingProgram>> BatchLinkProgramsToOhsAsync(
        BatchLinkWorkingProgramsToOhsRequest request,
        Guid UserId);

    Task UpdateProgramsOhsDepartmentAsync(
        string departmentId,
        string departmentValue,
        Guid UserId,
        string? oldId = null);

    Task UnlinkProgramsFromOhsDepartmentByIdAsync(string departmentId, Guid UserId);

    Task UnlinkAllProgramsFromOhs(
        Guid UserId);
}
