using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.ViewModels.Map;

/// <summary>
/// A node property as shown in the properties panel. With hideValues the row stays but its values
/// (value, catalog rows, org-structure values, files) are left out.
/// </summary>
public class NodePropertyStateViewModel
{
    public NodePropertyStateViewModel(PropertyWithInheritanceDto dto, bool hideValues)
    {
        PropertyId = dto.PropertyId;
        PropertyTemplateId = dto.PropertyTemplateId;
        IsInherited = dto.IsInherited;
        InheritedFromNodeId = dto.InheritedFromNodeId;
        InheritanceSource = dto.InheritanceSource;
        IsAllowToEdit = dto.IsAllowToEdit;
        if (hideValues)
            return;
        Value = dto.Value;
        AdditionalValue = dto.AdditionalValue;
        CatalogRowValues = dto.CatalogRowValues;
        OrgStructValues = dto.OrgStructValues;
        FileEntities = dto.FileEntities;
    }

    public Guid PropertyId { get; set; }
    public int PropertyTemplateId { get; set; }
    public Guid? NodeId { get; set; }
    public Guid? BranchId { get; set; }
    public string? Value { get; set; }
    public string? AdditionalValue { get; set; }
    public List<CatalogPropertyDto>? CatalogRowValues { get; set; }
    public List<OrgStructurePropertyDto>? OrgStructValues { get; set; }
    public List<FileEntityViewModel>? FileEntities { get; set; }
    public bool IsInherited { get; set; }
    public Guid? InheritedFromNodeId { get; set; }
    public InheritanceSourceType? InheritanceSource { get; set; }
    public bool IsAllowToEdit { get; set; }
}
