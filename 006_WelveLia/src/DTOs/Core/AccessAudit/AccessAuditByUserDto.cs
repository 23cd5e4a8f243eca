using WelveLia.Shared.Models;

namespace WelveLia.DTOs.Core.AccessAudit;

/// <summary>
/// DTO для выборки всех прав одного пользователя.
/// </summary>
public record AccessAuditByUserDto(
    UserAuditDto User,
    IReadOnlyCollection<AccessResourceAuditDto> AllowedResources,
    IReadOnlyCollection<AccessPermissionAuditDto> AllowedPermissions);
