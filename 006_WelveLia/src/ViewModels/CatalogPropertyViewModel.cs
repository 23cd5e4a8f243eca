namespace WelveLia.ViewModels;

/// <summary>One catalog row of a catalog property value, as the registry shows it.</summary>
public class CatalogPropertyViewModel
{
    public object? Id { get; set; }
    public string? MainFieldValue { get; set; }
    public string? AdditionalFieldValue { get; set; }
    public string? MainFieldType { get; set; }
    public string? AdditionalFieldType { get; set; }
    public string? AdditionalFieldAlias { get; set; }
    public string? MainFieldAlias { get; set; }
}
