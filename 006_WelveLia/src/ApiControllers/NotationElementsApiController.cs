/*
 * Serves HTTP endpoints under api/v0/notation-elements for editing notation elements, their styles
 * and their property-template bindings, and for reading a catalog grouped by notation. Each write
 * endpoint first awaits the change in INotationElementService and then awaits
 * SignalRService.UpdateMapConfiguration. The broadcast therefore runs only after the change has
 * finished, and it is skipped if the service throws. Write endpoints carry ProLicensedResource and
 * one shared edit-permission key, while the catalog read carries only BaseLicensedResource.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.ViewModels.Notation;

namespace WelveLia.ApiControllers;

/// <summary>
/// The [action] token in the route is replaced by each ActionName, so "style/{styleId}/reset"
/// becomes api/v0/notation-elements/style/{styleId}/reset.
/// </summary>
[Authorize]
[Route("api/v0/notation-elements/[action]")]
[Tags("Notation Elements API")]
[ApiController]
public class NotationElementsApiController(
    INotationElementService notationElementService,
    SignalRService signalRService) : ControllerBase
{
    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("update-elements")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> Update(
        [FromBody] List<NotationElementUpdateRequest> notationElementModels)
    {
        // The whole list goes to the service in one call, and its return value becomes the 200
        // body.
        var result = await notationElementService.UpdateNotationElements(notationElementModels);
        // Broadcasting only after the awaited update means listeners never reload a configuration
        // that is still being written.
        await signalRService.UpdateMapConfiguration();
        return Ok(result);
    }

    [HttpPost]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("save-notation-element-style")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> SaveNotationElementStyle(
        [FromBody] WelveLia.Domain.ProcessModeling.Entities.Configuration.NotationElementStyles request)
    {
        // No result is read back from the service, so the response is an empty 200.
        await notationElementService.SaveNotationElementStyle(request);
        await signalRService.UpdateMapConfiguration();
        return Ok();
    }

    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("style/{styleId}/reset")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.StylesDTO> ResetNotationElementStyle(
        [FromRoute] Guid styleId, CancellationToken cancellationToken)
    {
        // The StylesDTO returned by the service is sent back directly as the response body.
        var result = await notationElementService.ResetElementStyle(styleId, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return result;
    }

    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("property-template/binding")]
    public async Task<IActionResult> UpdatePropertyTemplatesBinding(
        [FromBody] InputModels.NotationElements.PropertyTemplatesBindingDto[] dtos, CancellationToken cancellationToken)
    {
        // The request's authenticated principal is wrapped in a UserDto so the service receives
        // the caller together with the bindings.
        await notationElementService.UpdatePropertyTemplatesBinding(new Services.Interfaces.Core.Identity.Users.UserDto(User), dtos, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        // Success returns 204 with no body.
        return NoContent();
    }

    /// <summary>
    /// Only the controller-level [Authorize] and BaseLicensedResource apply here, so no edit
    /// permission is needed.
    /// </summary>
    [HttpGet]
    [BaseLicensedResource]
    [ActionName("catalog")]
    public async Task<IReadOnlyCollection<Models.NotationCatalogByGroupGetModel>> Get(
        [FromQuery][System.ComponentModel.DataAnnotations.Required] string notation,
        [FromServices] INotationElementService service, CancellationToken cancellationToken)
    {
        return await service.GetCatalogByNotation(notation, cancellationToken);
    }
}
