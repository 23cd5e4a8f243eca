/*
 * Pairs a user id with a permission key as one filter input.
 */
namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessFilterByPermissionDto(string UserId, string PermissionKey);
