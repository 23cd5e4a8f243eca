/*
 * Immutable record for one space on a dashboard; Status is serialized as the enum member name
 * rather than its number.
 */
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Shared.ViewModels;

public record SpaceDashboardDto(
    Guid Id,
    string Name,
    int Version,
    int Count,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    ApprovalState Status,
    bool IsAllowToRead,
    bool IsAllowToEdit,
    bool IsFavorite,
    DateTime CreatedAt,
    Guid NavigateToMapId);
