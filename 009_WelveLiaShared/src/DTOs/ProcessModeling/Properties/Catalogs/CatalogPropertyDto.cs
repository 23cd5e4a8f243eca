namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

/// <summary>
/// A selected catalog row of a property value; its fields are added by this part's owner.
/// </summary>
public class CatalogPropertyDto;
