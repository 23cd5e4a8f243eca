using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Common;

namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// Статус ответа генерации карты.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MapGenerationStatus>))]
public enum MapGenerationStatus
{
    /// <summary>Нужны уточнения пользователя.</summary>
    [JsonStringEnumMemberName("clarification_required")]
    ClarificationRequired,

    /// <summary>Карта успешно сгенерирована.</summary>
    [JsonStringEnumMemberName("map_ready")]
    MapReady,

    /// <summary>Ошибка валидации.</summary>
    [JsonStringEnumMemberName("validation_error")]
    ValidationError,

    /// <summary>Ошибка сервиса.</summary>
    [JsonStringEnumMemberName("service_error")]
    ServiceError
}
