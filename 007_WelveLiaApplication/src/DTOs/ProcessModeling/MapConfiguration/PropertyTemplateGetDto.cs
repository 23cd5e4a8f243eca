using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Представляет DTO шаблона свойства
/// </summary>
/// <param name="Id">Идентификатор</param>
/// <param name="Name">Наименование</param>
/// <param name="Comment">Комментарий</param>
/// <param name="Value">Значение</param>
/// <param name="PropertyTemplateGroupId">Идентификатор группы свойства</param>
/// <param name="Visible">Флаг видимости</param>
/// <param name="IsRequired">Обязательность</param>
/// <param name="IsMulti">Множественность</param>
/// <param name="IsInheritance">Наследование</param>
/// <param name="IsDefault">Значение по умолчанию</param>
/// <param name="DisplayName">Отображаемое имя</param>
/// <param name="TypeId">Идентификатор типа свойства</param>
public record PropertyTemplateGetDto(int Id, string Name, [property:
    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Comment, [property:
    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Value, Guid PropertyTemplateGroupId, bool Visible, bool IsRequired, bool IsMulti, bool IsInheritance, bool IsDefault, string DisplayName, int TypeId, [property:
    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    OrgStructTemplateSettingsDto? OrgStructTemplate = null, [property:
    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DataSetPropertyTemplateSettingsDto? DataSetPropertyTemplate = null);
