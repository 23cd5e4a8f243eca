/*
 * Holds an admin access flag and a read-only collection of rules as Guid id and title pairs.
 */
using WelveLia.Shared.Models;

namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessesDto(bool HasAdminAccess, IReadOnlyCollection<IdTitleDto<Guid>> Rules);
