using System.Text.Json.Serialization;
using WelveLia.Shared.Models;

namespace WelveLia.DTOs.Core.AccessAudit;

/// <summary>
/// DTO для пользователя.
/// </summary>
public record UserAuditDto(
    string UserName,
    string DisplayName,
    string Email,
    bool Inactive,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string LicenseType,
    bool IsConcurrentLicense,
    IdTitleDto<string> Role,
    IReadOnlyCollection<IdTitleDto<int>> Groups,
    IReadOnlyCollection<IdTitleDto<Guid>> AccessRules);
