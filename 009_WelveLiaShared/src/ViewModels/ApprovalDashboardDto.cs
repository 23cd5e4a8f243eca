/*
 * Immutable record for one approval entry on a dashboard; when written with System.Text.Json, a
 * null Name or SpaceName is left out.
 */
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Shared.ViewModels;

public record ApprovalDashboardDto(
    Guid Id,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SpaceName,
    int Version,
    ApprovalState Status,
    bool IsFavorite,
    bool IsAllowToEdit);
