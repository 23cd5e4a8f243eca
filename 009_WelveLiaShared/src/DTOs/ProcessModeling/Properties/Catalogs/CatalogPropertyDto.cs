namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

/// <summary>
/// A selected catalog row of a property value: the row, its data set and its main and additional
/// field values.
/// </summary>
public class CatalogPropertyDto
{
    public CatalogFieldValueDto MainFieldValue { get; set; }
    public CatalogFieldValueDto? AdditionFieldValue { get; set; }
    public Guid DataSetId { get; set; }
    public object? RowId { get; set; }
}
