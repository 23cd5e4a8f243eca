/*
 * Declares permission queries: synchronous checks and filters by module or role, plus async
 * lookups of all of a user's permissions and of the access rules matching a user and permission
 * key, returned as id-title pairs.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Application.Interfaces.Core.Security;

public interface IPermissionService
{
    List<string> GetPermissions();
    bool HasPermission(string permission);
    bool HasPermissionInModule(string module, string permission);
    IEnumerable<string> GetPermissionsByModule(string module);
    
    IEnumerable<string> FilterPermissionsByRole(IEnumerable<string> allPermissions, string role);
    
    Task<List<string>> GetAllUserPermissions(string userId, CancellationToken cancellationToken = default);
    
    Task<IReadOnlyCollection<IdTitleDto<Guid>>> SearchAccessRulesByUserAndPermission(string userId, string permissionKey, CancellationToken cancellationToken = default);
    
}
