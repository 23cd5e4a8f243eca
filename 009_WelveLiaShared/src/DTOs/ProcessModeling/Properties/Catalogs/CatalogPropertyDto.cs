using System.Text.Json.Serialization;

namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

/// <summary>One catalog row chosen as a property value: its row id, data set and the shown field values.</summary>
[JsonConverter(typeof(CatalogPropertyDtoConverter))]
public class CatalogPropertyDto
{
    public Guid DataSetId { get; set; }
    public object RowId { get; set; }
    public CatalogFieldValueDto MainFieldValue { get; set; }
    public CatalogFieldValueDto? AdditionFieldValue { get; set; }
}

public record CatalogFieldValueDto(string Alias, int? BaseTypeId, string? BaseTypeName, object? Value);
