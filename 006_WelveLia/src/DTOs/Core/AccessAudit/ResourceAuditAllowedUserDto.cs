/*
 * Audit records for users allowed on a resource, with their role, license-based read and edit
 * flags, and optional sharing details.
 */
using System.Text.Json.Serialization;

using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.DTOs.Core.AccessAudit;

/// <summary>
/// Role is written as its enum name rather than a number, and SharedInfo is left out of the JSON
/// when null.
/// </summary>
public record ResourceAuditAllowedUserDto(
        string UserId,
        string UserName,
        string DisplayName,
        bool Inactive,
        [property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRole Role,
        bool IsReadingUnavailableByLicense,
        bool IsEditingUnavailableByLicense,
        IReadOnlyCollection<IdTitleDto<Guid>> AccessRules,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceShareInfoDto? SharedInfo = null) : AuditUserItemDto(
    UserId,
    UserName,
    DisplayName,
    Inactive,
    AccessRules);

/// <summary>
/// Both sharer fields may be null, while SharedAt is a non-nullable DateTime.
/// </summary>
public record ResourceShareInfoDto(
    string? SharedById,
    string? SharedByDisplayName,
    DateTime SharedAt);
