using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Статус обработки AI Wizard.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(LowercaseEnumConverter<ProcessingStatus>))]
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), true)]
public enum ProcessingStatus
{
    /// <summary>
    /// Ожидает обработки
    /// </summary>
    [EnumMember(Value = "pending")]
    Pending = 0,

    /// <summary>
    /// В процессе обработки
    /// </summary>
    [EnumMember(Value = "processing")]
    Processing = 1,

    /// <summary>
    /// Обработка завершена
    /// </summary>
    [EnumMember(Value = "completed")]
    Completed = 2,

    /// <summary>
    /// Обработка завершилась с ошибкой
    /// </summary>
    [EnumMember(Value = "failed")]
    Failed = 3,

    /// <summary>
    /// Обработка отменена
    /// </summary>
    [EnumMember(Value = "cancelled")]
    Cancelled = 4,

    /// <summary>
    /// Поставлена в очередь
    /// </summary>
    [EnumMember(Value = "queued")]
    Queued = 5
}
