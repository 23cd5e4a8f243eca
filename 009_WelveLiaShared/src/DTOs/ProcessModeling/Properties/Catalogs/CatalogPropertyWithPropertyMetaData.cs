/*
 * Pairs a property's ids with its catalog values; the list starts empty rather than null.
 */
namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

public class CatalogPropertyWithPropertyMetaData
{
    public int PropertyTemplateId { get; set; }
    public Guid PropertyId { get; set; }
    public List<CatalogPropertyDto> CatalogPropertyDtos { get; set; } = [];
}
