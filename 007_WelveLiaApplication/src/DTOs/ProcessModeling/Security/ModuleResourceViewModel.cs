/*
 * Flat record of a titled, positioned module and its ResourceWithDisplayNameViewModel entries, one
 * per resource type.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ModuleResourceViewModel(
    int DisplayOrder,
    string Title,
    List<ResourceWithDisplayNameViewModel> Resources);
