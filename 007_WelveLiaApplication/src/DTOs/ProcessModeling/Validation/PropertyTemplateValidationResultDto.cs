namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// DTO representing the result of a property template validation against source code.
/// Contains statistics and details about template changes detected in the source code.
/// </summary>
public sealed record PropertyTemplateValidationResultDto
{
    /// <summary>
    /// List of templates marked with TemplateId that were not found in the source code.
    /// </summary>
    public required List<MissingTemplateDto> MissingTemplates { get; init; }

    /// <summary>
    /// List of templates whose type has changed (e.g., Text -> Number).
    /// </summary>
    public required List<TypeChangedTemplateDto> TypeChangedTemplates { get; init; }

    /// <summary>
    /// List of templates whose metadata (DisplayName or PropertyGroup) has changed.
    /// </summary>
    public required List<MetadataChangedTemplateDto> MetadataChangedTemplates { get; init; }

    /// <summary>
    /// List of templates that exist in source code but are not linked to any properties.
    /// </summary>
    public required List<UnlinkedTemplateDto> UnlinkedTemplates { get; init; }

    /// <summary>
    /// Indicates whether the validation passed (no missing, type-changed, metadata-changed or unlinked templates).
    /// </summary>
    public bool IsValid => MissingTemplates.Count == 0 
                        && TypeChangedTemplates.Count == 0 
                        && MetadataChangedTemplates.Count == 0
                        && UnlinkedTemplates.Count == 0;

    /// <summary>
    /// Total number of invalid templates (missing + type-changed + metadata-changed + unlinked).
    /// </summary>
    public int TotalInvalidCount => MissingTemplates.Count 
                                  + TypeChangedTemplates.Count 
                                  + MetadataChangedTemplates.Count
                                  + UnlinkedTemplates.Count;

    /// <summary>
    /// Creates an empty validation result (all lists empty).
    /// </summary>
    public static PropertyTemplateValidationResultDto Empty => new()
    {
        MissingTemplates = [],
        TypeChangedTemplates = [],
        MetadataChangedTemplates = [],
        UnlinkedTemplates = []
    };
}

/// <summary>
/// Details about a template that is missing from source code.
/// </summary>
/// <param name="PropertyTemplateId">The template ID that was expected.</param>
/// <param name="TemplateName">The template name (e.g., StudioApi.Properties.Temperature).</param>
/// <param name="TemplateDisplayName">The display name from the template.</param>
/// <param name="AffectedPropertiesCount">Number of properties using this missing template.</param>
/// <param name="AffectedProperties">List of properties affected by this missing template.</param>
public sealed record MissingTemplateDto
{
    public required int PropertyTemplateId { get; init; }
    public required string TemplateName { get; init; }
    public required string TemplateDisplayName { get; init; }
    /// <summary>
    /// Not required and not computed from AffectedProperties, so it stays 0 unless the producer
    /// sets it, and it can differ from AffectedProperties.Count.
    /// </summary>
    public int AffectedPropertiesCount { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two results with the same properties in
    /// separate lists are not equal. Each MissingTemplateDto adds 1 to TotalInvalidCount however
    /// many properties it lists: a missing template used by 5 properties still counts as 1.
    /// </summary>
    public required List<AffectedPropertyInfo> AffectedProperties { get; init; }
}

/// <summary>
/// Details about a template whose type has changed in the source code.
/// </summary>
/// <param name="PropertyTemplateId">The template ID.</param>
/// <param name="TemplateName">The template name.</param>
/// <param name="TemplateDisplayName">The display name.</param>
/// <param name="OldTypeId">The old type ID from the database.</param>
/// <param name="NewTypeId">The new type ID from the source code.</param>
/// <param name="AffectedProperties">List of properties affected by this type change.</param>
public sealed record TypeChangedTemplateDto
{
    /// <summary>
    /// This type has the same identity fields as MissingTemplateDto but no affected-count field, so
    /// the number of affected properties comes only from AffectedProperties.Count.
    /// </summary>
    public required int PropertyTemplateId { get; init; }
    public required string TemplateName { get; init; }
    public required string TemplateDisplayName { get; init; }
    /// <summary>
    /// These are plain type IDs with no enum. The record does not check that OldTypeId and
    /// NewTypeId differ.
    /// </summary>
    public required int OldTypeId { get; init; }
    public required int NewTypeId { get; init; }
    public required List<AffectedPropertyInfo> AffectedProperties { get; init; }
}

/// <summary>
/// Details about a template whose metadata (DisplayName or PropertyGroup) has changed in the source code.
/// </summary>
/// <param name="PropertyTemplateId">The template ID.</param>
/// <param name="TemplateName">The template name.</param>
/// <param name="OldDisplayName">The old display name from the database.</param>
/// <param name="NewDisplayName">The new display name from the source code (null if unchanged).</param>
/// <param name="OldPropertyGroupId">The old PropertyGroup ID from the database.</param>
/// <param name="NewPropertyGroupId">The new PropertyGroup ID from the source code (null if unchanged).</param>
/// <param name="AffectedProperties">List of properties affected by this metadata change.</param>
public sealed record MetadataChangedTemplateDto
{
    public required int PropertyTemplateId { get; init; }
    public required string TemplateName { get; init; }
    /// <summary>
    /// None of the four old and new fields is required, so any of them may be null. Consumers must
    /// handle null on both the old and the new side.
    /// </summary>
    public string? OldDisplayName { get; init; }
    public string? NewDisplayName { get; init; }
    public Guid? OldPropertyGroupId { get; init; }
    public Guid? NewPropertyGroupId { get; init; }
    public required List<AffectedPropertyInfo> AffectedProperties { get; init; }
}

/// <summary>
/// Details about a template that exists in source code but is not linked to any properties.
/// </summary>
/// <param name="PropertyTemplateId">The template ID from source code.</param>
/// <param name="TemplateName">The template name.</param>
/// <param name="TemplateDisplayName">The display name.</param>
/// <param name="NodeType">The node type the template is meant for.</param>
/// <param name="AffectedProperties">List of properties affected by this unlinked template.</param>
public sealed record UnlinkedTemplateDto
{
    public required int PropertyTemplateId { get; init; }
    public required string TemplateName { get; init; }
    public required string TemplateDisplayName { get; init; }
    /// <summary>
    /// This is a plain string, so any value is accepted. No set of node types is enforced here.
    /// </summary>
    public required string NodeType { get; init; }
    public required List<AffectedPropertyInfo> AffectedProperties { get; init; }
}
