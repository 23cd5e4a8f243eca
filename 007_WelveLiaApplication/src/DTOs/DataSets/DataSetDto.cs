using System.Text.Json.Serialization;
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// DTO for Dataset query results
/// </summary>
public record DataSetDto(
    Guid Id,
    string Name,
    int DisplayOrder,
    bool IsAdditionalTable,
    List<DataSetFieldDto> Fields,
    List<RelationshipStructureDto> ChildRelationships,
    List<RelationshipStructureDto> ParentRelationships);

/// <summary>
/// Validator for DatasetDto
/// </summary>
public class DataSetDtoValidator : AbstractValidator<DataSetDto>
{
    /// <summary>
    /// Initializes validation rules for DatasetDto
    /// </summary>
    public DataSetDtoValidator()
    {
        // NotEmpty rejects Guid.Empty, so a default-constructed Id fails validation even though
        // the field always holds a value.
        RuleFor(x => x.Id)
            .NotEmpty();

        // NotEmpty fails on null, an empty string or whitespace only. No rule covers the Fields or
        // relationship lists, so null or empty lists still pass.
        RuleFor(x => x.Name)
            .NotEmpty();
    }
}

/// <summary>
/// DTO for Dataset Excel comparison
/// </summary>
public class DataSetExcelComparison
{
    /// <summary>
    /// ID of the Dataset
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Number of the worksheet in the Excel that corresponds to this Dataset
    /// </summary>
    [JsonPropertyName("excelSheet")]
    public int? ExcelSheet { get; set; }

    /// <summary>
    /// Name of the Dataset in the system
    /// </summary>
    [JsonPropertyName("catalogName")]
    public string CatalogName { get; set; } = string.Empty;
}
