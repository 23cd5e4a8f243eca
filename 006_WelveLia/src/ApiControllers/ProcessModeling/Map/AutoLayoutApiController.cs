/*
 * Exposes two authenticated JSON POST endpoints under api/v0/auto-layout. Each passes the request
 * body and cancellation token straight to AutoLayoutService and returns its result as 200 OK. Only
 * the apply-to-existing endpoint also carries a ResourceAccess filter naming the Map resource and
 * the Editor role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Shared.Enums;
using WelveLia.Application.DTOs.AutoLayout;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Services.AutoLayout;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

[Route("api/v0/auto-layout")]
[Tags("Auto Layout API")]
[Authorize]
[ApiController]
[Produces("application/json")]
[Consumes("application/json")]
public class AutoLayoutApiController : ControllerBase
{
    /// <summary>
    /// The concrete class is injected rather than an interface, so the container must register
    /// AutoLayoutService itself.
    /// </summary>
    private readonly AutoLayoutService _autoLayoutService;

    public AutoLayoutApiController(AutoLayoutService autoLayoutService)
    {
        _autoLayoutService = autoLayoutService;
    }

    /// <summary>
    /// Applies an automatic layout to the requested nodes.
    /// </summary>
    [HttpPost("apply")]
    [ProducesResponseType(typeof(ApplyLayoutResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<ApplyLayoutResponse>> ApplyLayout(
        [FromBody] ApplyLayoutRequest request, CancellationToken ct)
    {
        // Nothing is validated or caught here, so anything the service throws goes on to the
        // request pipeline.
        var result = await _autoLayoutService.ApplyLayoutAsync(request, ct);
        return Ok(result);
    }

    /// <summary>
    /// Applies an automatic layout to an existing map.
    /// </summary>
    [HttpPost("apply-to-existing")]
    [ProducesResponseType(typeof(AutoLayoutExistingMapResponse), StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<ActionResult<AutoLayoutExistingMapResponse>> ApplyToExistingMap(
        [FromBody] AutoLayoutExistingMapRequest request, CancellationToken ct)
    {
        var result = await _autoLayoutService.AutoLayoutExistingMapAsync(request, ct);
        return Ok(result);
    }
}
