/*
 * Scoped read-only access audit. It returns the accesses of one user, the users allowed by a
 * permission key or by a typed resource, and filtered access listings by permission or by
 * resource.
 */
using WelveLia.Common.Interfaces;
using WelveLia.DTOs.Core.AccessAudit;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.Core.AccessAudit;

public interface IAccessAuditService : IScopedService
{
    Task<AccessAuditByUserDto> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<PermissionAuditAllowedUserDto>> GetAllowedUsersByPermissionKey(string permissionKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// A resource is identified by its string ID together with its resource type.
    /// </summary>
    Task<IReadOnlyCollection<ResourceAuditAllowedUserDto>> GetAllowedUsersByResource(string resourceId,
        AccessRuleResourceType resourceType, CancellationToken cancellationToken = default);

    Task<AccessesDto> GetAccessesByPermission(AccessFilterByPermissionDto dto, CancellationToken cancellationToken = default);

    Task<AccessesByResourceDto> GetAccessesByResource(AccessFilterByResourceDto dto, CancellationToken cancellationToken = default);
}
