/*
 * Groups module permissions, flat module resources and a resource hierarchy into one mutable view
 * model.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public class AccessRuleStructureViewModel
{
    /// <summary>
    /// All three lists start empty rather than null.
    /// </summary>
    public List<ModulePermissionsViewModel> ModulePermissions { get; set; } = new();
    public List<ModuleResourceViewModel> ModuleResources { get; set; } = new();
    public List<ModuleResourceHierarchyViewModel> ModuleResourcesHierarchy { get; set; } = new();
}
