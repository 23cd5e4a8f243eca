/*
 * Immutable records describe a property template along with its node template ids, its data set
 * settings and its org-structure settings. The full record passes its first fifteen values to its
 * base record and keeps the last three itself.
 */
using WelveLia.DTOs.Core.Resources;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record PropertyTemplateFullDto(
    int Id,
    string Name,
    int Order,
    bool IsDefault,
    bool IsRequired,
    string Comment,
    string Value,
    bool Visible,
    bool IsMulti,
    bool IsInheritance,
    Guid PropertyTemplateGroupId,
    string DisplayName,
    int TypeId,
    IEnumerable<string> Columns,
    ResourceModifierDTO AccessModifiers,
    IEnumerable<int> NodeTemplates,
    DataSetPropertyTemplateDto DataSetPropertyTemplate,
    OrgStructTemplateDto OrgStructTemplate) : PropertyTemplateDto(
        Id, Name, Order, IsDefault, IsRequired, Comment, Value, Visible, IsMulti, IsInheritance, PropertyTemplateGroupId, DisplayName, TypeId, Columns, AccessModifiers)
{
    /// <summary>
    /// Declaring these properties replaces the ones the record would generate from the same-named
    /// parameters, and each initializer copies its parameter, so the values stay exactly as passed.
    /// </summary>
    public IEnumerable<int> NodeTemplates { get; init; } = NodeTemplates;

    public DataSetPropertyTemplateDto DataSetPropertyTemplate { get; init; } = DataSetPropertyTemplate;
    public OrgStructTemplateDto OrgStructTemplate { get; init; } = OrgStructTemplate;
}

public record OrgStructTemplateDto(bool ShowIsAdditionalInfo, bool MultiplyValues);

/// <summary>
/// AdditionalField defaults to null, and when it is null System.Text.Json leaves it out of the
/// output.
/// </summary>
public record DataSetPropertyTemplateDto(int Id, bool UnlimitedOutputValues, Guid? DataSetId,
    IEnumerable<PropertyTemplateDataSetFieldDto> Fields, bool ShowMainColumnTitle, bool ShowAdditionalColumnTitle,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PropertyTemplateDataSetFieldDto AdditionalField = null);

/// <summary>
/// isHidden defaults to false, so callers can omit it.
/// </summary>
public record PropertyTemplateDataSetFieldDto(string Id, string Name, string Alias, int? BaseTypeId, bool IsKey, bool isHidden = false);
