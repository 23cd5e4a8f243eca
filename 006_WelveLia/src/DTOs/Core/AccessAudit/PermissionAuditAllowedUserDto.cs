/*
 * Audit row for a user allowed a permission, adding license and module availability flags to the
 * base user item fields.
 */
namespace WelveLia.DTOs.Core.AccessAudit;

public record PermissionAuditAllowedUserDto(string UserId, string UserName, string DisplayName, bool Inactive, bool IsUnavailableByLicense, bool IsUnavailableByModuleAvailability, IReadOnlyCollection<WelveLia.Shared.Models.IdTitleDto<System.Guid>> AccessRules) : AuditUserItemDto(UserId, UserName, DisplayName, Inactive, AccessRules);
