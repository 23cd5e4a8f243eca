/*
 * Declares a lookup of business role assignments for nodes of one data set, given by its id and a
 * read-only list of string keys.
 */
using WelveLia.Application.DTOs.OrgStruct;

namespace WelveLia.Application.Interfaces.OrgStructure;

public interface IOrgStructureBusinessRolesService
{
    Task<List<BusinessRoleAssignmentDto>> GetRolesForNodeAsync(
        Guid nodeDatasetId,
        IReadOnlyList<string> nodeKeys,
        CancellationToken cToken);
}
