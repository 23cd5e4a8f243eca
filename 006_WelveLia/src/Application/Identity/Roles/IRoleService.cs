/*
 * Contract for managing roles. It lists roles and exports the list as bytes. It checks whether a
 * role name exists, reads a role with or without its permissions, creates or updates a role,
 * changes its permissions and deletes it.
 */
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Application.Identity.Roles;

public interface IRoleService : ITransientService
{
    Task<IReadOnlyCollection<RoleGetDto>> GetListAsync(CancellationToken cancellationToken);

    Task<byte[]> ExportList(CancellationToken cancellationToken = default);

    bool Exists(string roleName, string excludeId);

    Task<RoleViewModel> GetByIdAsync(string id);

    Task<RoleViewModel> GetByIdWithPermissionsAsync(string roleId, CancellationToken cancellationToken);

    /// <summary>
    /// The result is an unnamed pair of strings, so callers can only tell the two values apart by
    /// their position.
    /// </summary>
    Task<(string, string)> CreateOrUpdateAsync(CreateOrUpdateRoleRequest request);

    Task<string> UpdatePermissionsAsync(UpdateRolePermissionsRequest request, CancellationToken cancellationToken);

    Task<string> DeleteAsync(string id);
}
