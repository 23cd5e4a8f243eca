namespace WelveLia.ApiControllers;

using System.Linq.Expressions;
using Domain.ProcessModeling.Entities.Map;
using Domain.ProcessModeling.Entities.Share;
using Infrastructure.Auth.ActionFilters;
using Infrastructure.Auth.Licence;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Services.Interfaces.Core.Identity.Users;
using Services.Share;
using Shared.Enums;
using ViewModels.Share;

/// <summary>
/// Controller for AccessRequest entity's share requests.
/// </summary>
[Authorize]
[ProLicensedResource]
[Route("api/v0/access-request")]
[Tags("Access Request entities API")]
[ApiController]
public class AccessRequestApiController : ControllerBase
{
    private readonly IAccessRequestService _service;

    /// <summary>
    /// Initializes a new instance of the <see cref="AccessRequestApiController"/> class.
    /// </summary>
    /// <param name="service"><see cref="IAccessRequestService"/>.</param>
    public AccessRequestApiController(IAccessRequestService service)
    {
        _service = service;
    }

    /// <summary>
    /// Get AccessRequest Map by Id permission.
    /// </summary>
    /// <param name="mapId">Map Id.</param>
    /// <returns>A task with all requests for selected map.</returns>
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.FullAccess)]
    [HttpGet("map/{mapId}")]
    public async Task<IReadOnlyCollection<AccessRequestGetDto>> GetAccessRequestsByMapId([ResourceId] Guid mapId, CancellationToken cancellationToken)
    {
        // The type arguments pick the map form of the generic service: Guid key, request, resource
        // and share entities. The selector p => p.Id names the property matched against mapId.
        var requests = await _service
            .GetRequestsByEntityKey<Guid, MapAccessRequest, Map, MapShare>(mapId, p => p.Id, cancellationToken);

        return requests;
    }

    /// <summary>
    /// Create AccessRequest Map access permission.
    /// </summary>
    /// <remarks>
    /// Request body type: AccessRequestCreateDto.
    /// </remarks>
    /// <returns>A task with ok as a successful operation.</returns>
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [HttpPost("map/{mapId}")]
    public async Task<Guid> CreateMapAccessRequest(
        [ResourceId] Guid mapId,
        [FromBody] AccessRequestCreateDto dto,
        CancellationToken cancellationToken)
    {
        // Anyone with at least the User role on the map may file a request. The requester comes
        // from the signed-in user, not from the body. Returns the new request's id.
        var id = await _service.CreateRequest<Guid, MapAccessRequest, Map, MapShare>(mapId, new UserDto(User), dto, p => p.Id, cancellationToken);
        return id;
    }

    /// <summary>
    /// Approve Map AccessRequest.
    /// </summary>
    /// <param name="mapId">Map Id.</param>
    /// <param name="requestId">AccessRequest Id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task with no content as a successful operation.</returns>
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.FullAccess)]
    [HttpPost("map/{mapId}/request/{requestId}/approve")]
    public async Task<IActionResult> ApproveMapAccessRequestResult(
        [ResourceId] Guid mapId,
        Guid requestId,
        CancellationToken cancellationToken)
    {
        // true approves the request; the reject action below makes the same call with false. The
        // current user is passed as the one answering.
        await _service.AnswerAccessRequest<Guid, MapAccessRequest, Map, MapShare>(
            mapId, requestId, new UserDto(User), true, p => p.Id, cancellationToken);

        // Always 204 with no body once the service returns. Any exception it raises propagates
        // instead.
        return NoContent();
    }

    /// <summary>
    /// Reject Map AccessRequest.
    /// </summary>
    /// <param name="mapId">Map Id.</param>
    /// <param name="requestId">AccessRequest Id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task with no content as a successful operation.</returns>
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.FullAccess)]
    [HttpPost("map/{mapId}/request/{requestId}/reject")]
    public async Task<IActionResult> RejectMapAccessRequestResult(
        [ResourceId] Guid mapId,
        Guid requestId,
        CancellationToken cancellationToken)
    {
        // Same call as approval, with false as the answer flag.
        await _service.AnswerAccessRequest<Guid, MapAccessRequest, Map, MapShare>(
            mapId, requestId, new UserDto(User), false, p => p.Id, cancellationToken);

        return NoContent();
    }
}
