/*
 * Exposes HTTP endpoints for the branches of one map: listing them, forking a branch in two steps,
 * publishing the latest draft, and discarding a draft. A fork starts at prepare, which works out a
 * preview and a context and caches the context under a key built from user, map and parent branch.
 * Confirm reads that context back, or recalculates it if the entry is gone, then collapses drafts,
 * optionally freezes, creates the draft and applies property actualization. Cancel drops the
 * cached context. Publish and confirm end by notifying other users over SignalR, and approval mode
 * changes what both may do.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.ActionHub;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
/// API controller for version and branch management within MapEntity.
/// </summary>
[ApiController]
[Authorize]
[CheckBlockedTokens]
[ProLicensedResource]
[Route("api/v0/maps/{mapId:guid}/branches")]
[Produces("application/json")]
public class MapBranchesController : ControllerBase
{
    /// <summary>
    /// Injected collaborators, assigned once in the constructor; the fork endpoints share the cache
    /// service and the fork calculator, which must agree on the cache key format.
    /// </summary>
    private readonly IMapApplicationService _mapService;
    private readonly SignalRService _signalr;
    private readonly ICacheService _cacheService;
    private readonly ICalculateForkDataService _calculateForkDataService;
    private readonly IPropertyActualizationService _propertyActualizationService;
    private readonly IMapPropertyFreezeService _propertyFreezeService;
    private readonly ISettingsService _settingsService;
    private readonly IApprovalProcessService _approvalProcessService;

    public MapBranchesController(
        IMapApplicationService mapService,
        SignalRService signalRService,
        ICacheService cacheService,
        ICalculateForkDataService calculateForkDataService,
        IPropertyActualizationService propertyActualizationService,
        IMapPropertyFreezeService mapPropertyFreezeService,
        ISettingsService settingsService,
        IApprovalProcessService approvalProcessService)
    {
        _mapService = mapService;
        _signalr = signalRService;
        _cacheService = cacheService;
        _calculateForkDataService = calculateForkDataService;
        _propertyActualizationService = propertyActualizationService;
        _propertyFreezeService = mapPropertyFreezeService;
        _settingsService = settingsService;
        _approvalProcessService = approvalProcessService;
    }

    /// <summary>
    /// Get overview of all branches and their drafts.
    /// </summary>
    [HttpGet("overview")]
    [ProducesResponseType(typeof(MapBranchesOverviewDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetBranchesOverview(
        [FromRoute] Guid mapId,
        CancellationToken cancellationToken)
    {
        // Any not-found or failure outcome comes from the service; this action only wraps the
        // result in 200.
        var overview = await _mapService.GetBranchesOverviewAsync(mapId, cancellationToken);
        return Ok(overview);
    }

    /// <summary>
    /// Prepare fork: validate permission, calculate version,
    /// calculate property actualization, cache result, return preview.
    /// </summary>
    [HttpPost("{parentBranchId:guid}/fork/prepare")]
    [ProducesResponseType(typeof(ForkBranchPreviewDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> PrepareFork(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid parentBranchId,
        CancellationToken cancellationToken)
    {
        // The user id taken from the claims principal is part of the cache key, so each user has
        // their own prepared fork per map and parent branch.
        var userDto = new UserDto(User);

        // The same calculation is reused by ConfirmFork when the cached context is missing, so
        // preview and confirm are built from one source of truth.
        var (preview, context) = await _calculateForkDataService.CalculateForkDataAsync(
            mapId, parentBranchId, userDto.Id, cancellationToken);

        // Store complete context in cache for confirm step
        var cacheKey = _calculateForkDataService.BuildForkCacheKey(userDto.Id, mapId, parentBranchId);
        // The entry lives only for ForkOperationTtl; a confirm arriving after expiry falls back to
        // recalculation instead of failing.
        await _cacheService.SetAsync(
            cacheKey,
            context,
            _calculateForkDataService.ForkOperationTtl,
            cancellationToken);

        // Only the preview goes to the client; the fuller context stays server-side and is never
        // sent back in a request body.
        return Ok(preview);
    }

    /// <summary>
    /// Confirm fork: if published parent, collapse remaining drafts, create new draft,
    /// apply property actualization, publish VariantCreatedEvent, return response.
    /// </summary>
    [HttpPost("{parentBranchId:guid}/fork/confirm")]
    [ProducesResponseType(typeof(ForkBranchResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> ConfirmFork(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid parentBranchId,
        CancellationToken cancellationToken)
    {
        // Confirm and cancel must be called by the same user with the same map and parent branch
        // ids as prepare to hit the same cache entry.
        var userDto = new UserDto(User);

        var cacheKey = _calculateForkDataService.BuildForkCacheKey(userDto.Id, mapId, parentBranchId);

        ForkBranchContext context;
        // A hit with a null value is treated like a miss, so a stored null never reaches the steps
        // below.
        if (_cacheService.TryGetValue<ForkBranchContext>(cacheKey, out var cachedContext) && cachedContext != null)
        {
            // The entry is removed once read, so a second confirm for the same key recalculates
            // rather than reusing the old context.
            context = cachedContext;
            // Invalidate cache after reading
            await _cacheService.RemoveAsync(cacheKey, cancellationToken);
        }
        else
        {
            // Fallback: recalculate if cache expired
            var (_, freshContext) = await _calculateForkDataService.CalculateForkDataAsync(
                mapId, parentBranchId, userDto.Id, cancellationToken);
            // Only the context is kept; the recalculated preview is discarded because confirm
            // returns a ForkBranchResponse instead.
            context = freshContext;
        }

        // Check if approval mode is enabled
        var isApprovalEnabled = await _settingsService.IsApprovalEnabled(cancellationToken);

        // Collapse remaining drafts before branching — but ONLY if parent is published
        var isPublished = await _mapService.IsBranchPublishedAsync(context.ParentBranchId, cancellationToken);
        // Collapse runs before StartEditingAsync, so the draft created below cannot be among the
        // drafts collapsed here; for an unpublished parent no drafts are collapsed.
        if (isPublished)
        {
            await _mapService.CollapseRemainingDraftsAsync(
                context.MapId, userDto.Id, context.ParentBranchId, cancellationToken);
        }

        // If approval mode is enabled, freeze the map before creating draft
        if (isApprovalEnabled)
        {
            // The freeze happens before the draft is created and is keyed by the parent branch,
            // not by the new draft.
            await _propertyFreezeService.FreezeAsync(
                context.MapId, context.ParentBranchId, userDto.Id, cancellationToken);
        }

        // Start editing (create new draft branch)
        var newDraftBranchId = await _mapService.StartEditingAsync(
            context.MapId,
            context.ParentBranchId,
            context.ParentVersion,
            userDto.Id,
            cancellationToken);

        // Reconcile approval state now that a draft exists
        await _approvalProcessService.ReconcileStateOnDraftCreatedAsync(
            context.MapId, userDto.Id, cancellationToken);

        // Apply property actualization
        var actualization = context.PropertyActualizationData;
        // The lifted comparison on a null count is false, so a null actualization or null lists
        // skip this call. Example: NullifyActions count 0 and UpdateActions count 2 gives 0 > 0
        // false, 2 > 0 true, so actualization is applied to the new draft.
        if (actualization?.NullifyActions?.Count > 0 || actualization?.UpdateActions?.Count > 0)
        {
            await _mapService.ApplyPropertyActualizationAsync(
                context.MapId,
                newDraftBranchId,
                context.PropertyActualizationData,
                _propertyActualizationService,
                userDto.Id,
                cancellationToken);
        }

        // Get display name for notification
        var displayName = User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
            ?? User.FindFirst("name")?.Value
            ?? User.FindFirst("preferred_username")?.Value // OIDC "preferred_username"
            ?? "Unknown";

        // Notify other users via SignalR
        await _signalr.VariantCreatedEvent(new VariantCreatedEventView
        {
            MapId = context.MapId,
            ParentBranchId = context.ParentBranchId,
            NewBranchId = newDraftBranchId,
            CreatedByUserId = userDto.Id,
            CreatedByDisplayName = displayName,
            Timestamp = DateTimeOffset.UtcNow
        }, cancellationToken);

        // Return 201 Created
        var response = new ForkBranchResponse
        {
            MapId = context.MapId,
            BranchId = newDraftBranchId
        };

        // Builds a Location header pointing at GetMapCanvas on the MapsQuery controller with the
        // map and new branch ids as route values, and returns the response body with status 201.
        return CreatedAtAction(
            "GetMapCanvas",
            "MapsQuery",
            new { mapId = context.MapId, branchId = newDraftBranchId },
            response);
    }

    /// <summary>
    /// Cancel a prepared fork operation (remove from cache).
    /// </summary>
    [HttpDelete("{parentBranchId:guid}/fork/prepare")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> CancelPreparedFork(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid parentBranchId,
        CancellationToken cancellationToken)
    {
        // Requires the same user identity as prepare, since the key includes the user id; one user
        // cannot clear another user's prepared fork through this action.
        var userDto = new UserDto(User);

        var cacheKey = _calculateForkDataService.BuildForkCacheKey(userDto.Id, mapId, parentBranchId);
        // Returns 204 without checking whether an entry existed, so repeated or late cancels still
        // end in 204.
        await _cacheService.RemoveAsync(cacheKey, cancellationToken);

        return NoContent();
    }

    /// <summary>
    /// Publish the current draft, making it the latest published version.
    /// Creates a new draft branch for continued editing.
    /// </summary>
    [HttpPost("{targetBranchId:guid}/publish")]
    [ProducesResponseType(typeof(PublishAndForkResultDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> PublishDraft(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid targetBranchId,
        CancellationToken cancellationToken)
    {
        // Block publish when approval mode is enabled — force users through approval workflow
        var isApprovalEnabled = await _settingsService.IsApprovalEnabled(cancellationToken);
        // This check comes first, so with approval mode on, even a missing branch yields 409
        // rather than 404.
        if (isApprovalEnabled)
        {
            // The conflict body is an anonymous object with a message field, not ProblemDetails as
            // the attribute above describes.
            return Conflict(new
            {
                message = "Cannot publish directly when approval mode is enabled. Use approval workflow."
            });
        }

        // 1. Validate target branch exists
        var branchExists = await _mapService.BranchExistsAsync(mapId, targetBranchId, cancellationToken);
        // Existence is checked before draft status so a wrong id gives 404 instead of the 409
        // below.
        if (!branchExists)
        {
            return NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = $"Branch {targetBranchId} not found for map {mapId}."
            });
        }

        // 2. Only the latest draft branch can be published
        var isDraftBranch = await _mapService.IsLatestDraftBranchAsync(mapId, targetBranchId, cancellationToken);
        // Example: with two drafts on the map, publishing the older one stops here with 409 and
        // nothing is published.
        if (!isDraftBranch)
        {
            return Conflict(new
            {
                message = "Only the latest draft can be published. Switch to the latest draft first."
            });
        }

        // 3. Get user info for notifications
        var userDto = new UserDto(User);

        // 4. Publish the draft
        var publishResult = await _mapService.PublishDraftAsync(mapId, targetBranchId, userDto.Id, cancellationToken);

        // 5. Collapse any remaining drafts
        await _mapService.CollapseRemainingDraftsAsync(
            mapId, userDto.Id, publishResult.TargetBranchId, cancellationToken);

        // 6. Create a new draft for continued editing
        var newDraftBranchId = await _mapService.StartEditingAsync(
            mapId,
            publishResult.TargetBranchId,
            0,
            userDto.Id,
            cancellationToken);

        // 7. Get display name for notification
        var displayName = User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
            ?? User.FindFirst("name")?.Value
            ?? User.FindFirst("preferred_username")?.Value // OIDC "preferred_username"
            ?? "Unknown";

        // 8. Notify other users via SignalR
        await _signalr.VersionPublishedEvent(new VersionPublishedEventView
        {
            MapId = mapId,
            OldBranchId = targetBranchId,  // Old draft branch (now published)
            NewBranchId = newDraftBranchId, // New draft branch for continued editing
            PublishedVersionNumber = publishResult.NewPublishedVersionNumber,
            PublisherDisplayName = displayName,
            PublisherUserId = userDto.Id,
            Timestamp = publishResult.Timestamp
        }, cancellationToken);

        // Collapse and the new draft use the branch id from the publish result, and
        // StartEditingAsync receives 0 for its version argument where ConfirmFork passes the
        // context's ParentVersion. The display name tries the standard name claim, then "name",
        // then "preferred_username", then "Unknown"; a token carrying only preferred_username
        // shows that value. The SignalR event is sent before this response, so a failed
        // notification means no 200 even though the publish already happened.
        return Ok(new PublishAndForkResultDto
        {
            MapId = publishResult.MapId,
            TargetBranchId = publishResult.TargetBranchId,
            Timestamp = publishResult.Timestamp,
            NewPublishedVersionNumber = publishResult.NewPublishedVersionNumber,
            NewDraftBranchId = newDraftBranchId
        });
    }

    /// <summary>
    /// Discard all unpublished changes by resetting the working draft to the last published version.
    /// </summary>
    [HttpDelete("{draftBranchId:guid}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> DiscardDraftChanges(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid draftBranchId,
        CancellationToken cancellationToken)
    {
        // Unlike PublishDraft, this action does no existence or draft check of its own; 404 or 409
        // outcomes depend on DiscardDraftAsync.
        var userDto = new UserDto(User);

        await _mapService.DiscardDraftAsync(mapId, draftBranchId, userDto.Id, cancellationToken);

        // On success the client gets no body and must reload the branch to see the reset state.
        return NoContent();
    }
}
