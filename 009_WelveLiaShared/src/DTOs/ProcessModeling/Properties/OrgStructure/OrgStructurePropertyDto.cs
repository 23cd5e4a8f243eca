namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

/// <summary>
/// A selected org-structure entry of a property value: its main row and the additional rows.
/// </summary>
public class OrgStructurePropertyDto
{
    public string? MainValue { get; set; }
    public List<string> AdditionalValue { get; set; } = [];
}
