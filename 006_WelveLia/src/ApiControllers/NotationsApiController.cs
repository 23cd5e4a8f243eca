/*
 * Serves HTTP endpoints under api/v0/notations for reading notations with their elements and
 * matrix rules, and for changing notation settings and enabled levels. Each write awaits
 * INotationService first and then awaits SignalRService.UpdateMapConfiguration, so the broadcast
 * follows a completed change. Both writes return 204 with no body. Writes carry
 * ProLicensedResource and the shared edit-permission key.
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

[Authorize]
[Route("api/v0/notations/[action]")]
[Tags("Notations API")]
[ApiController]
public class NotationsApiController(
    INotationService notationService,
    SignalRService signalRService) : ControllerBase
{
    [HttpGet]
    [BaseLicensedResource]
    [ActionName("get-with-elements")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAllWithElements()
    {
        // Takes no parameters and returns every notation together with its elements as a 200
        // response.
        var result = await notationService.GetAllWithElements();
        return Ok(result);
    }

    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("update-notation/{notationId}")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> Update(
        [FromRoute] int notationId,
        [FromBody] NotationUpdateRequest model, CancellationToken cancellationToken)
    {
        await notationService.UpdateNotationSettings(notationId, model, cancellationToken);
        await signalRService.UpdateMapConfiguration();
        return NoContent();
    }

    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    [ActionName("{notationId:int}/enabled-levels")]
    public async Task<IActionResult> UpdateEnabledLevels(
        [FromRoute] int notationId,
        [FromBody] int[] enabledLevelIds,
        CancellationToken cancellationToken)
    {
        // The body is a bare JSON array of level ids, such as [1, 3], passed through unchanged to
        // the service.
        await notationService.UpdateNotationEnabledLevels(notationId, enabledLevelIds, cancellationToken);
        await signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Only the controller-level [Authorize] applies here, because this action has no licence or
    /// permission attribute.
    /// </summary>
    [HttpGet]
    [ActionName("get-notation-matrix-rules/{notationName}")]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(WelveLia.SerializationTypes.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> GetNotationMatrixRules([FromRoute] string notationName, CancellationToken ct)
    {
        var result = await notationService.GetNotationMatrixRules(notationName, ct);

        return Ok(result);
    }
}
