/*
 * Input records for creating or editing a property template. PropertyTemplateRequest holds the
 * template fields plus optional org-structure and data-set settings in OrgStructTemplateModel and
 * DataSetPropertyTemplateModel. Because all three are records, they compare by value.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels;

public record PropertyTemplateRequest
{
    public int? Id { get; init; }

    /// <summary>
    /// The required modifier forces a value at creation, and [Required] also fails validation for
    /// null, empty or whitespace strings.
    /// </summary>
    [Required]
    public required string Name { get; init; }

    [Required]
    public required string DisplayName { get; init; }

    public string? Value { get; init; }

    /// <summary>
    /// Defaults to true when not set at creation, as IsRequired does.
    /// </summary>
    public bool Visible { get; init; } = true;

    public bool IsRequired { get; init; } = true;

    public string? Comment { get; init; }

    public bool IsMulti { get; init; }

    public bool IsInheritance { get; init; }

    public int TypeId { get; init; }

    public Guid PropertyTemplateGroupId { get; init; }

    public OrgStructTemplateModel? OrgStructTemplate { get; init; }

    public DataSetPropertyTemplateModel? DataSetPropertyTemplate { get; init; }
}

public record DataSetPropertyTemplateModel()
{
    public bool UnlimitedOutputValues { get; init; }

    public bool IsCascade { get; init; }

    public bool ShowMainColumnTitle { get; init; } = true;

    public bool ShowAdditionalColumnTitle { get; init; } = true;

    public Guid? DataSetId { get; init; }

    public Guid? AdditionalFieldId { get; init; }
}

public record OrgStructTemplateModel(bool ShowIsAdditionalInfo, bool MultiplyValues);
