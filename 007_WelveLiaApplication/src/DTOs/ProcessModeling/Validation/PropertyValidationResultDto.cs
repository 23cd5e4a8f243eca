/*
 * Combines the catalog, organisation-structure, file and template checks of a property into one
 * result. It is valid only when all four parts are valid, and its invalid count adds their four
 * totals.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

public sealed record PropertyValidationResultDto
{
    public required DataSourceValidationResultDto  CatalogValidation      { get; init; }
    public required DataSourceValidationResultDto  OrgStructureValidation { get; init; }
    public required FileValidationResultDto        FileValidation         { get; init; }
    public required PropertyTemplateValidationResultDto TemplateValidation { get; init; }

    public bool IsValid =>
        CatalogValidation.IsValid &&
        OrgStructureValidation.IsValid &&
        FileValidation.IsValid &&
        TemplateValidation.IsValid;

    /// <summary>
    /// For example, if the catalog part reports 1 problem, the organisation part reports 2 and the
    /// others report 0, the total is 3.
    /// </summary>
    public int TotalInvalidCount =>
        CatalogValidation.TotalInvalidCount +
        OrgStructureValidation.TotalInvalidCount +
        FileValidation.TotalInvalidCount +
        TemplateValidation.TotalInvalidCount;

    /// <summary>
    /// Each read builds a new instance from the four parts' Empty values, so the two data-source
    /// parts start with their own empty lists.
    /// </summary>
    public static PropertyValidationResultDto Empty => new()
    {
        CatalogValidation      = DataSourceValidationResultDto.Empty,
        OrgStructureValidation = DataSourceValidationResultDto.Empty,
        FileValidation         = FileValidationResultDto.Empty,
        TemplateValidation     = PropertyTemplateValidationResultDto.Empty
    };
}
