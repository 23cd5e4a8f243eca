using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.Gpt.Map;

/// <summary>
/// Статус генерации карты.
/// </summary>
public enum AiMapStatus
{
    /// <summary>
    /// Values start at 1; default(AiMapStatus) is 0, which is not None.
    /// </summary>
    None = 1,
    Created = 2,
    Processing = 3,
    Error = 4
}
