/*
 * Abstract base holding a user's identity, inactive flag and access rules, so only derived records
 * can be created.
 */
using WelveLia.Shared.Models;

namespace WelveLia.DTOs.Core.AccessAudit;

public abstract record AuditUserItemDto(string UserId, string UserName, string DisplayName, bool Inactive, IReadOnlyCollection<IdTitleDto<Guid>> AccessRules);
