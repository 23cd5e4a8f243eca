namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

/// <summary>
/// A selected org-structure entry of a property value; its fields are added by this part's owner.
/// </summary>
public class OrgStructurePropertyDto;
