using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Представляет DTO настроек типа свойства для справочника <see cref="Domain.Entities.Example.OrgStruct"/>
/// </summary>
/// <param name="ShowIsAdditionalInfo">Отображение доступность доп. информации</param>
/// <param name="MultiplyValues">Признак, указывающий разрешено ли сохранение множественных значений свойства одного типа. Если свойство отключено, то можно сохранить только один тип одного свойства</param>
public record OrgStructTemplateSettingsDto(bool ShowIsAdditionalInfo, bool MultiplyValues);

/// <summary>
/// Представляет DTO настроек типа свойства для справочника <see cref="Domain.Entities.Example.DataSet"/>
/// </summary>
/// <param name="IsCascade">Каскадность значения</param>
/// <param name="DataSetId">Идентификатор справочника для основного значения</param>
/// <param name="ShowMainColumnTitle">Отображение заголовка для основного значения</param>
/// <param name="AdditionalFieldId">Идентификатор колонки для дополнительного значения</param>
/// <param name="ShowAdditionalColumnTitle">Отображение заголовка для дополнительного значения</param>
/// <param name="UnlimitedOutputValues">Отображение всех значений из справочника без ограничений</param>
public record DataSetPropertyTemplateSettingsDto(bool UnlimitedOutputValues, bool IsCascade, bool ShowMainColumnTitle, bool ShowAdditionalColumnTitle, 
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? DataSetId = null, [property:
                JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? AdditionalFieldId = null);
