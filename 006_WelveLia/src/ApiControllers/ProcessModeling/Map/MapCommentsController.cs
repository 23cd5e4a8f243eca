/*
 * Exposes a REST API for reading and changing comments on one branch of a map, with the map and
 * branch identifiers taken from the route. Every action requires at least Reader access to the
 * map, checked by attributes before the action runs. Reads go straight to the comment service.
 * Create, update, delete and resolve first compute the caller's permissions for the map and branch
 * and throw AccessValidationException unless CanAddComments is set. Create, update and resolve
 * then push a SignalR event so connected clients can refresh their view of the map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Extensions;
using WelveLia.Application.Interfaces;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels;

namespace WelveLia.ApiControllers.ProcessModeling.Map
{
    /// <summary>
    /// These filters apply to every action, so authentication, the blocked-token check and the
    /// licence check run before any permission logic here. The route template means no action can
    /// be reached without both a mapId and a branchId.
    /// </summary>
    [ApiController]
    [Authorize]
    [CheckBlockedTokens]
    [BaseLicensedResource]
    [Route("api/v0/maps/{mapId:guid}/branches/{branchId:guid}/comments")]
    [Produces("application/json")]
    [Tags("Map Comments")]
    public class MapCommentsController : ControllerBase
    {
        /// <summary>
        /// The constructor sets these services once and they are never reassigned. The permissions
        /// service is the only gate beyond the Reader role.
        /// </summary>
        private readonly IMapCommentService _commentService;
        private readonly ISignalRNotificationService _signalRService;
        private readonly IMapPermissionsService _mapPermissionsService;

        public MapCommentsController(
            IMapCommentService commentService,
            ISignalRNotificationService signalRService,
            IMapPermissionsService mapPermissionsService)
        {
            _commentService = commentService;
            _signalRService = signalRService;
            _mapPermissionsService = mapPermissionsService;
        }

        /// <summary>
        /// Needs only Reader access and skips the CanAddComments check, so anyone allowed to see
        /// the map can list its comments. The service result is returned as is.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(List<MapCommentViewModel>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult<List<MapCommentViewModel>>> GetComments(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            CancellationToken ct = default)
        {
            var comments = await _commentService.GetCommentsAsync(mapId, branchId, ct);
            return Ok(comments);
        }

        [HttpGet("{commentId:guid}")]
        [ProducesResponseType(typeof(MapCommentViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult<MapCommentViewModel>> GetComment(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            [FromRoute] Guid commentId,
            CancellationToken ct = default)
        {
            // The service takes the comment id before the branch id, which is not the route order.
            // A null result becomes a 404 ProblemDetails response instead of an empty 200.
            var comment = await _commentService.GetCommentAsync(mapId, commentId, branchId, ct);
            if (comment == null)
                return NotFound(new ProblemDetails { Title = "Comment not found", Status = StatusCodes.Status404NotFound });

            return Ok(comment);
        }

        [HttpPost]
        [ProducesResponseType(typeof(MapCommentViewModel), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult<MapCommentViewModel>> CreateComment(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            [FromBody] CreateMapCommentRequest request,
            CancellationToken ct = default)
        {
            // Reader access from the attribute is not enough to write. This call throws before
            // anything is saved if the caller lacks CanAddComments on this map and branch.
            await EnsureCanCommentAsync(mapId, branchId, ct);

            var userDto = new UserDto(User);
            // The author is built from the request's claims principal and passed in whole, so the
            // stored comment records who created it.
            var comment = await _commentService.CreateCommentAsync(mapId, branchId, userDto, request, ct);
            // This runs only after the service returns, so the broadcast carries the saved
            // comment, including its generated Id.
            await _signalRService.MapCommentCreatedEvent(mapId, comment, ct);

            // Returns 201 with a Location header built from GetComment's route. The values fill
            // that route: for example, map M, branch B and new id C give
            // .../maps/M/branches/B/comments/C.
            return CreatedAtAction(
                nameof(GetComment),
                new { mapId, branchId, commentId = comment.Id },
                comment);
        }

        [HttpPut("{commentId:guid}")]
        [ProducesResponseType(typeof(MapCommentViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult<MapCommentViewModel>> UpdateComment(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            [FromRoute] Guid commentId,
            [FromBody] UpdateMapCommentRequest request,
            CancellationToken ct = default)
        {
            await EnsureCanCommentAsync(mapId, branchId, ct);

            var userDto = new UserDto(User);
            // Only the caller's id is passed, not the branch id, so any check that the caller owns
            // or may edit this comment is left to the service.
            var updated = await _commentService.UpdateCommentAsync(mapId, commentId, userDto.Id, request, ct);
            await _signalRService.MapCommentUpdatedEvent(mapId, updated, ct);

            return Ok(updated);
        }

        [HttpDelete("{commentId:guid}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult> DeleteComment(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            [FromRoute] Guid commentId,
            CancellationToken ct = default)
        {
            await EnsureCanCommentAsync(mapId, branchId, ct);

            var userDto = new UserDto(User);
            // The service reports success as a boolean. False maps to a 404 here, and unlike the
            // other write actions, no SignalR event is sent for a delete.
            var deleted = await _commentService.DeleteCommentAsync(mapId, commentId, userDto.Id, ct);

            if (!deleted)
                return NotFound(new ProblemDetails { Title = "Comment not found", Status = StatusCodes.Status404NotFound });

            return NoContent();
        }

        [HttpPatch("{commentId:guid}/resolve")]
        [ProducesResponseType(typeof(MapCommentViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
        public async Task<ActionResult<MapCommentViewModel>> ResolveComment(
            [FromRoute, ResourceId] Guid mapId,
            [FromRoute] Guid branchId,
            [FromRoute] Guid commentId,
            [FromBody] ResolveMapCommentRequest request,
            CancellationToken ct = default)
        {
            // This is the same CanAddComments check as EnsureCanCommentAsync, written inline. It
            // throws before the resolve state is touched.
            var permissions = await _mapPermissionsService.ComputePermissionsAsync(mapId, branchId, new UserDto(User), ct);
            if (!permissions.CanAddComments)
                throw new Application.Exceptions.AccessValidationException();

            var userDto = new UserDto(User);
            // IsResolved is passed as given, so the same endpoint both resolves and reopens a
            // comment. Clients receive the change as an ordinary update event.
            var comment = await _commentService.ResolveCommentAsync(mapId, commentId, userDto.Id, request.IsResolved, ct);
            await _signalRService.MapCommentUpdatedEvent(mapId, comment, ct);

            return Ok(comment);
        }

        /// <summary>
        /// Shared guard for the write actions. It returns normally only when the computed
        /// permissions allow adding comments and throws otherwise, so callers must await it before
        /// doing any work.
        /// </summary>
        private async Task EnsureCanCommentAsync(Guid mapId, Guid branchId, CancellationToken ct)
        {
            var user = new UserDto(User);
            var permissions = await _mapPermissionsService.ComputePermissionsAsync(mapId, branchId, user, ct);
            if (!permissions.CanAddComments)
                throw new Application.Exceptions.AccessValidationException();
        }
    }
}
