/*
 * Records a permission key and whether licensing, module availability, or both make it
 * unavailable.
 */
namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessPermissionAuditDto(string PermissionKey, bool IsUnavailableByLicense, bool IsUnavailableByModuleAvailability);
