/*
 * Titled module with its position and permission entries; record equality compares the list by
 * reference.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ModulePermissionsViewModel(
    int DisplayOrder,
    string Title,
    List<PermissionKeyWithDisplayNameViewModel> Permissions);
