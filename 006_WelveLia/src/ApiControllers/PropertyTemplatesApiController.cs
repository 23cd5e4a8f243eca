/*
 * Exposes HTTP endpoints for reading and changing property templates and their groups. Each action
 * hands its work to the injected template or display-settings service, passing the caller's user
 * built from the request principal where the service needs it. Group changes, template updates and
 * template deletions broadcast a map-configuration refresh through the SignalR service after the
 * service call returns. If the service throws, no refresh is sent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.UserAuth;
using WelveLia.InputModels;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Notation;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers;

/// <summary>
/// Every action needs an authenticated caller and passes the blocked-token filter. The [action]
/// token in the route is filled from each method's ActionName, so the path segment comes from that
/// name and not from the method name.
/// </summary>
[Authorize]
[CheckBlockedTokens]
[Route("api/v0/property-templates/[action]")]
[Tags("Property Templates API")]
[ApiController]
public class PropertyTemplatesApiController(
    IPropertyTemplateService propertyTemplateService,
    IStringLocalizer<SharedResource> localizer,
    SignalRService signalRService
) : ControllerBase
{
    /// <summary>
    /// Gets templates through the same service call as get-all-including-system, but with the flag
    /// set to false instead of true.
    /// </summary>
    [HttpGet]
    [BaseLicensedResource]
    [ActionName("get-all")]
    [Produces("application/json")]
    [ProducesResponseType(typeof(IReadOnlyCollection<PropertyTemplateDto>), StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<PropertyTemplateDto>> GetAll(CancellationToken cancellationToken) =>
        await propertyTemplateService.GetAllWithAvailableFilter(new UserDto(User), false, cancellationToken);

    /// <summary>
    /// Получить все property templates, включая системные.
    /// </summary>
    [HttpGet]
    [BaseLicensedResource]
    [ActionName("get-all-including-system")]
    [Produces("application/json")]
    [ProducesResponseType(typeof(IReadOnlyCollection<PropertyTemplateDto>), StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<PropertyTemplateDto>> GetAllIncludingSystem(CancellationToken cancellationToken) =>
        await propertyTemplateService.GetAllWithAvailableFilter(new UserDto(User), true, cancellationToken);

    /// <summary>
    /// The route template is appended after the action segment, giving
    /// get-all-by-matrix/{level}/{notationElementId}. This overload shares the method name GetAll
    /// with get-all, so the ActionName alone tells the two actions apart.
    /// </summary>
    [HttpGet("{level}/{notationElementId}")]
    [ActionName("get-all-by-matrix")]
    [BaseLicensedResource]
    [Produces("application/json")]
    [ProducesResponseType(typeof(List<PropertyTemplateViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IReadOnlyCollection<PropertyTemplateViewModel>> GetAll(int level, int notationElementId,
        CancellationToken cancellationToken) =>
        await propertyTemplateService.GetByLevelAndNotationElement(level, notationElementId, cancellationToken);

    /// <summary>
    /// The id is read from the query string, as in get-template?id=5, not from the path.
    /// </summary>
    [HttpGet]
    [ActionName("get-template")]
    [BaseLicensedResource]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<PropertyTemplateGetDto> GetById([FromQuery] int id, CancellationToken cancellationToken) =>
        await propertyTemplateService.GetById(id, cancellationToken);

    /// <summary>
    /// Besides the Pro licence, the caller needs the create permission for property templates. The
    /// permission key is passed as the constant's name via nameof, not as its value.
    /// </summary>
    [HttpPost]
    [ActionName("create-template")]
    [ProLicensedResource]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey))]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CreatePropertyTemplate([FromBody] PropertyTemplateRequest dto,
        CancellationToken cancellationToken)
    {
        // The creator's id comes from the authenticated principal, not from the request body.
        var id = await propertyTemplateService.Create(dto, new UserDto(User).Id, cancellationToken);
        // Answers 201 and points at the get-template action, with an anonymous object holding the
        // new id as the value.
        return CreatedAtAction("get-template", new { id });
    }

    #region PropertyTemplateGroup

    /// <summary>
    /// Returns only the groups the display-settings service allows for this user; that service is
    /// resolved per request rather than through the constructor.
    /// </summary>
    [HttpGet]
    [ActionName("group")]
    [BaseLicensedResource]
    public async Task<IReadOnlyCollection<PropertyTemplateGroupDto>> GetPropertyTemplateGroups(
        [FromServices] IDisplaySettingsService displaySettingsService,
        CancellationToken cancellationToken
    ) =>
        await displaySettingsService.GetAvailablePropertyTemplateGroups(new UserDto(User), cancellationToken);

    /// <summary>
    /// The action name carries the {id:guid} segment, so a path value that is not a GUID does not
    /// match this action. The id is then bound from the route.
    /// </summary>
    [HttpGet]
    [ActionName("group/{id:guid}/usages")]
    [BaseLicensedResource]
    public async Task<IReadOnlyCollection<IdTitleDto<int>>> GetPropertyTemplateGroupUsages(
        [FromRoute] Guid id,
        [FromServices] IDisplaySettingsService displaySettingsService,
        CancellationToken cancellationToken
    ) =>
        await displaySettingsService.GetPropertyTemplateGroupUsages(id, cancellationToken);

    [HttpPost]
    [ActionName("group")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey))]
    [ProducesResponseType(StatusCodes.Status201Created)]
    public async Task<IActionResult> CreatePropertyTemplateGroup(
        [FromBody] PropertyTemplateGroupDto dto,
        CancellationToken cancellationToken
    )
    {
        // The new group's id is sent back as the raw body of the 201 response rather than through
        // a Location header.
        var id = await propertyTemplateService.CreatePropertyTemplateGroup(dto, cancellationToken);
        // Runs only after the group has been stored, so connected clients reload a configuration
        // that already contains it.
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return StatusCode(StatusCodes.Status201Created, id);
    }

    [HttpPut]
    [ActionName("group/{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey))]
    public async Task<IActionResult> UpdatePropertyTemplateGroup(
        [FromRoute] Guid id,
        [FromBody] PropertyTemplateGroupDto dto,
        CancellationToken cancellationToken
    )
    {
        // The group id comes from the path and the new data from the body; the service receives
        // both separately.
        await propertyTemplateService.UpdatePropertyTemplateGroup(id, dto, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    [HttpPut]
    [ActionName("group-order")]
    [ProLicensedResource]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey))]
    public async Task<IActionResult> UpdatePropertyTemplateGroupsOrder([FromBody] PropertyTemplateGroupUpdateOrderDto[] dto,
        CancellationToken cancellationToken)
    {
        // Takes the whole array of order entries in one call and passes the current user along
        // with it.
        await propertyTemplateService.UpdatePropertyTemplateGroupsOrder(new UserDto(User), dto, cancellationToken);
        // Sent once for the whole reorder, not once per entry.
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// The body is optional and defaults to null, so a bare DELETE on group/{id} is accepted; the
    /// service receives the null as is.
    /// </summary>
    [HttpDelete]
    [ActionName("group/{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey))]
    public async Task<IActionResult> DeletePropertyTemplateGroup(
        [FromRoute] Guid id,
        [FromBody] PropertyTemplateGroupDeleteDto? dto = null,
        CancellationToken cancellationToken = default
    )
    {
        await propertyTemplateService.DeletePropertyTemplateGroup(id, dto, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    #endregion

    [HttpPut]
    [ActionName("update-template")]
    [ProLicensedResource]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> UpdatePropertyTemplate([FromBody] PropertyTemplateRequest dataRequest,
        CancellationToken cancellationToken)
    {
        // The template to change is identified inside the request body, since this route has no id
        // segment.
        await propertyTemplateService.Update(dataRequest, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);

        // Returns 204 with no body, not the updated template.
        return NoContent();
    }

    /// <summary>
    /// The id is a plain parameter with no route segment, so it is bound from the query string, as
    /// in delete-template?id=7.
    /// </summary>
    [HttpDelete]
    [ActionName("delete-template")]
    [ProLicensedResource]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> DeletePropertyTemplate(int id, CancellationToken cancellationToken)
    {
        // The deleting user's id is passed along with the template id.
        await propertyTemplateService.Delete(id, new UserDto(User).Id, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }
}
