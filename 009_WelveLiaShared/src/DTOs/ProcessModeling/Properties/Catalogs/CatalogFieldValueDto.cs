namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

/// <summary>
/// The value of one field of a catalog row.
/// </summary>
public class CatalogFieldValueDto
{
    public object? Value { get; set; }
}
