using System.Diagnostics.CodeAnalysis;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.ViewModels.Map;

/// <summary>
/// Представление значения свойства с поддержкой наследования
/// </summary>
public sealed record PropertyWithInheritanceDto
{
    /// <summary>
    /// An explicit parameterless constructor is needed because declaring the copy constructor below
    /// removes the implicit one. Object initializers and JSON deserialization rely on it.
    /// </summary>
    public PropertyWithInheritanceDto()
    {
    }
    
    /// <summary>
    /// This replaces the record's generated copy constructor, so with-expressions go through it.
    /// The attribute tells the compiler that it assigns the required PropertyId and
    /// PropertyTemplateId.
    /// </summary>
    [SetsRequiredMembers]
    private PropertyWithInheritanceDto(PropertyWithInheritanceDto original)
    {
        // Every property must be copied here. A property added to the record but not assigned
        // below keeps its default in a with-copy, so IsAllowToEdit, for example, would reset to
        // true.
        PropertyId = original.PropertyId;
        PropertyTemplateId = original.PropertyTemplateId;
        Value = original.Value;
        AdditionalValue = original.AdditionalValue;
        // The lists are copied by reference, so a copy and its original share the same list
        // instances.
        CatalogRowValues = original.CatalogRowValues;
        OrgStructValues = original.OrgStructValues;
        FileEntities = original.FileEntities;
        IsInherited = original.IsInherited;
        InheritedFromNodeId = original.InheritedFromNodeId;
        InheritanceSource = original.InheritanceSource;
        IsAllowToEdit = original.IsAllowToEdit;
    }

    /// <summary>
    /// Идентификатор объекта свойства
    /// </summary>
    public required Guid PropertyId { get; init; }
    
    /// <summary>
    /// Идентификатор объекта шаблона свойства
    /// </summary>
    public required int PropertyTemplateId { get; init; }
    
    /// <summary>
    /// Строковое представление значения свойства, либо null, если свойство не задано и не унаследовано
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// Дополнительная строка с данными для отображения свойства, либо null, если свойство не задано и не унаследовано
    /// </summary>
    public string? AdditionalValue { get; init; }
    
    /// <summary>
    /// Список значений для свойств с типом данных "Справочник", либо null, если свойство не задано и не унаследовано
    /// </summary>
    public List<CatalogPropertyDto>? CatalogRowValues { get; init; }
    
    /// <summary>
    /// Список значений для свойств с типом данных "Орг.структура", либо null, если свойство не задано и не унаследовано
    /// </summary>
    public List<OrgStructurePropertyDto>? OrgStructValues { get; init; }
    
    /// <summary>
    /// Список значений для свойств с типом данных "Файл", либо null, если свойство не задано и не унаследовано
    /// </summary>
    public List<FileEntityViewModel>? FileEntities { get; init; }
    
    /// <summary>
    /// Признак, указывающий, унаследовано ли свойство от родительского узла
    /// </summary>
    public bool IsInherited { get; init; } = false;
    
    /// <summary>
    /// Идентификатор узла, от которого унаследовано свойство (если наследовано)
    /// </summary>
    public Guid? InheritedFromNodeId { get; init; }
    
    /// <summary>
    /// Источник наследования (родительский узел или глобальный шаблон)
    /// </summary>
    public InheritanceSourceType? InheritanceSource { get; init; }
    
    /// <summary>
    /// Признак, указывающий, разрешено ли редактирование свойства
    /// </summary>
    public bool IsAllowToEdit { get; init; } = true;
}

/// <summary>
/// Заполненное значение строки для узла
/// </summary>
/// <param name="Id"> Идентификатор строки </param>
/// <param name="NodeId"> Идентификатор узла </param>
/// <param name="Value"> Значение </param>
public record RowIndexesFilled(int Id, Guid NodeId, string Value);
