/*
 * Extends AccessesDto with optional share info, and when SharedInfo is null the JSON output leaves
 * that property out.
 */
using WelveLia.Shared.Models;
using System.Text.Json.Serialization;

namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessesByResourceDto(bool HasAdminAccess, IReadOnlyCollection<IdTitleDto<Guid>> Rules, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceShareInfoDto? SharedInfo = null) : AccessesDto(HasAdminAccess, Rules);
