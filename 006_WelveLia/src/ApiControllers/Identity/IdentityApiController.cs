/*
 * Connects signed-in users to employee records over HTTP and lets administrators manage those
 * links, external identities and unmapped source resources. Each action reads the caller's id from
 * ICurrentUser when it needs one and hands the change to the link, identity or unmapped-resource
 * service. It then reads data back through the property reader, the user directory or the link
 * detail query, and IdentityDtoMappers or inline records shape the response. The me/ routes work
 * from the caller's own user id, while every other route also requires the Admin role. The
 * controller holds no state of its own: the claim rate limit lives in the injected limiter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Services.Identity;
using WelveLia.AI.Services.Identity.Dto;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Identity;
using WelveLia.ApiControllers.Identity.Dto;

namespace WelveLia.ApiControllers.Identity;

/// <summary>
/// The class-level Authorize requires an authenticated caller for every action; admin actions add
/// Roles = Admin on top, so both requirements must hold.
/// </summary>
[ApiController]
[Authorize]
[Route("api/v0/identity")]
public sealed class IdentityApiController : ControllerBase
{
    /// <summary>
    /// Owns the link lifecycle used here: active-link lookup, propose, confirm, reject, remove,
    /// dismiss, listing, counters and detail.
    /// </summary>
    private readonly IUserEmployeeLinkService _linkService;
    private readonly IEmployeeIdentityService _identityService;
    private readonly IUnmappedResourceService _unmappedResourceService;
    private readonly IEmployeePropertyReader _propertyReader;
    private readonly IUserDirectoryReader _userDirectory;
    /// <summary>
    /// Consulted only by ClaimEmployee and keyed by the caller's user id.
    /// </summary>
    private readonly IdentityResolutionRateLimiter _rateLimiter;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<IdentityApiController> _logger;

    public IdentityApiController(
        IUserEmployeeLinkService linkService,
        IEmployeeIdentityService identityService,
        IUnmappedResourceService unmappedResourceService,
        IEmployeePropertyReader propertyReader,
        IUserDirectoryReader userDirectory,
        IdentityResolutionRateLimiter rateLimiter,
        ICurrentUser currentUser,
        ILogger<IdentityApiController> logger)
    {
        _linkService               = linkService;
        _identityService           = identityService;
        _unmappedResourceService   = unmappedResourceService;
        _propertyReader            = propertyReader;
        _userDirectory             = userDirectory;
        _rateLimiter               = rateLimiter;
        _currentUser               = currentUser;
        _logger                    = logger;
    }

    // ----------------------------------------------------------- self-service

    [HttpGet("me/employee")]
    public async Task<ActionResult<MyEmployeeResponse>> GetMyEmployee(CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        var link = await _linkService.GetActiveLinkForUserAsync(userId, cancellationToken);
        // A missing link is not an error: the summary lookup is skipped and the mapper receives
        // two nulls, so users with no link still get 200.
        var summary = link is null ? null : await _propertyReader.GetSummaryAsync(link.EmployeeRowId, cancellationToken);
        return Ok(IdentityDtoMappers.ToMyResponse(link, summary));
    }

    [HttpPost("me/confirm-suggested")]
    public async Task<ActionResult<MyEmployeeResponse>> ConfirmSuggested(CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        var link = await _linkService.GetActiveLinkForUserAsync(userId, cancellationToken);
        // No active link gives 404 with a machine-readable error code that the client can switch
        // on.
        if (link is null)
            return NotFound(new { error = "noSuggestedLink", message = "Нет предложений для подтверждения" });

        // A link created by the user choosing a suggestion (UserSelectedSuggestion) cannot be
        // confirmed by that same user, so the request is answered with 403 and the link is left
        // for an admin.
        if (link.Method == WelveLia.AI.Models.Ocel.IdentityMatchMethod.UserSelectedSuggestion)
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                error = "selfConfirmNotAllowed",
                message = "Самосвязывание требует подтверждения администратором"
            });

        // The summary is loaded from the link that ConfirmAsync returns, after the change has been
        // made.
        var confirmed = await _linkService.ConfirmAsync(link.Id, userId, cancellationToken);
        var summary = await _propertyReader.GetSummaryAsync(confirmed.EmployeeRowId, cancellationToken);
        return Ok(IdentityDtoMappers.ToMyResponse(confirmed, summary));
    }

    [HttpPost("me/reject-suggested")]
    public async Task<IActionResult> RejectSuggested(CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        var link = await _linkService.GetActiveLinkForUserAsync(userId, cancellationToken);
        // Rejecting when there is nothing to reject still answers 204, so repeated calls look the
        // same to the client.
        if (link is null)
            return NoContent();

        // The caller is recorded as the rejecting actor, with a fixed reason text.
        await _linkService.RejectAsync(link.Id, userId, reason: "user rejected", cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// «Не мой профиль» — снимает предложения связи для текущего пользователя.
    /// </summary>
    [HttpPost("me/dismiss-suggestion")]
    public async Task<IActionResult> DismissSuggestion(CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        // Unlike RejectSuggested, this passes only the user id and does not look up a link first,
        // so which suggestions are cleared is decided by the service.
        await _linkService.DismissSuggestionsForUserAsync(userId, cancellationToken);
        return NoContent();
    }

    [HttpPost("me/claim-employee/{employeeRowId}")]
    public async Task<ActionResult<ClaimEmployeeResponse>> ClaimEmployee(
        string employeeRowId,
        CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();

        // The limit is checked before ProposeSelfServiceAsync runs, so a caller over the limit
        // gets 429 and no proposal is made.
        if (!_rateLimiter.TryAcquireClaim(userId))
            return StatusCode(StatusCodes.Status429TooManyRequests, new
            {
                error = "claimRateLimitExceeded",
                message = $"Превышен лимит {5} self-claim в день"
            });

        // employeeRowId comes straight from the route and is passed to the service as received.
        var link = await _linkService.ProposeSelfServiceAsync(userId, employeeRowId, cancellationToken);

        // A Conflict status from the service maps to HTTP 409. The body has the same shape as the
        // success response and differs only in its code: employeeOccupied instead of
        // claimRequestSent.
        if (link.Status == WelveLia.Domain.Identity.Enums.IdentityMappingStatus.Conflict)
            return Conflict(new ClaimEmployeeResponse(link.Id, link.Status.ToString(), link.Method.ToString(), "employeeOccupied"));

        return Ok(new ClaimEmployeeResponse(link.Id, link.Status.ToString(), link.Method.ToString(), "claimRequestSent"));
    }

    // ----------------------------------------------------------- management

    [HttpGet("links")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<PaginatedLinksResponse>> ListLinks(
        [FromQuery] WelveLia.Domain.Identity.Enums.IdentityMappingStatus? status,
        [FromQuery] WelveLia.AI.Models.Ocel.IdentityMatchMethod? method,
        [FromQuery] string? search,
        [FromQuery] ListLinksSearchScope searchScope = ListLinksSearchScope.UserNameOrEmployee,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        // Filters and paging values go to the service as received; the response echoes the page
        // and page size that the service returns, not the raw query values.
        var query = new ListLinksQuery(status, method, search, searchScope, page, pageSize);
        var result = await _linkService.ListLinksAsync(query, cancellationToken);
        return Ok(new PaginatedLinksResponse(
            result.Items.Select(item => IdentityDtoMappers.ToResponse(item)).ToList(),
            result.TotalCount, result.Page, result.PageSize));
    }

    [HttpGet("links/counters")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkCountersResponse>> GetCounters(CancellationToken cancellationToken)
    {
        var counters = await _linkService.GetCountersAsync(cancellationToken);
        return Ok(IdentityDtoMappers.ToResponse(counters));
    }

    [HttpGet("links/{linkId:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkDetailResponse>> GetLinkDetail(Guid linkId, CancellationToken cancellationToken)
    {
        var detail = await _linkService.GetLinkDetailAsync(linkId, cancellationToken);
        if (detail is null) return NotFound();

        // The route already requires Admin, yet the flag is read from the current user here, while
        // the mutation endpoints below pass true directly.
        var isAdmin = _currentUser.IsInRole("Admin");
        return Ok(IdentityDtoMappers.ToResponse(detail, isAdmin));
    }

    [HttpPost("links/{linkId:guid}/confirm")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkDetailResponse>> ConfirmLink(Guid linkId, CancellationToken cancellationToken)
    {
        var adminId = _currentUser.GetUserId();
        await _linkService.ConfirmAsync(linkId, adminId, cancellationToken);
        // Detail is read again after the change so the response reflects the stored state; the
        // null-forgiving operator assumes a link that was just confirmed can still be found by its
        // id.
        var detail = await _linkService.GetLinkDetailAsync(linkId, cancellationToken);
        return Ok(IdentityDtoMappers.ToResponse(detail!, true));
    }

    [HttpPost("links/{linkId:guid}/reject")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkDetailResponse>> RejectLink(
        Guid linkId,
        [FromBody] RejectLinkRequest body,
        CancellationToken cancellationToken)
    {
        var adminId = _currentUser.GetUserId();
        // The reason from the request body is forwarded unchanged, with the calling admin as the
        // actor.
        await _linkService.RejectAsync(linkId, adminId, body.Reason, cancellationToken);
        var detail = await _linkService.GetLinkDetailAsync(linkId, cancellationToken);
        return Ok(IdentityDtoMappers.ToResponse(detail!, true));
    }

    [HttpPost("links/{linkId:guid}/remove")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkDetailResponse>> RemoveLink(Guid linkId, CancellationToken cancellationToken)
    {
        var adminId = _currentUser.GetUserId();
        try
        {
            // The service reports a link that cannot be removed with InvalidOperationException,
            // which becomes 422 carrying the exception message. The try also covers the detail
            // read, and any other exception type propagates.
            await _linkService.RemoveAsync(linkId, adminId, cancellationToken);
            var detail = await _linkService.GetLinkDetailAsync(linkId, cancellationToken);
            return Ok(IdentityDtoMappers.ToResponse(detail!, true));
        }
        catch (InvalidOperationException ex)
        {
            return UnprocessableEntity(new { error = "linkNotInConfirmedState", message = ex.Message });
        }
    }

    [HttpPost("links")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<LinkDetailResponse>> ProposeLinkManually(
        [FromBody] ProposeLinkRequest body,
        CancellationToken cancellationToken)
    {
        var adminId = _currentUser.GetUserId();
        // One service call receives the user, the employee, the acting admin and the reason; the
        // response is then built from the link detail looked up by the returned link's id.
        var link = await _linkService.ProposeAsAdminConfirmedAsync(
            body.UserId, body.EmployeeRowId, adminId, body.Reason, cancellationToken);

        var detail = await _linkService.GetLinkDetailAsync(link.Id, cancellationToken);
        return Ok(IdentityDtoMappers.ToResponse(detail!, true));
    }

    [HttpPost("auto-match-emails")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<AutoMatchResultResponse>> RunAutoMatch(CancellationToken cancellationToken)
    {
        // Whatever AutoMatchByEmailAsync returns is wrapped unchanged in the response.
        var confirmed = await _identityService.AutoMatchByEmailAsync(cancellationToken);
        return Ok(new AutoMatchResultResponse(confirmed));
    }

    [HttpGet("employee-identities/{employeeRowId}")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<EmployeeIdentitiesResponse>> GetEmployeeIdentities(
        string employeeRowId,
        CancellationToken cancellationToken)
    {
        // An unknown employee still yields 200: the display name falls back to the raw
        // employeeRowId, and identities lists whatever the identity service returns.
        var summary = await _propertyReader.GetSummaryAsync(employeeRowId, cancellationToken);
        var identities = await _identityService.GetAllIdentitiesAsync(employeeRowId, cancellationToken);
        return Ok(new EmployeeIdentitiesResponse(
            employeeRowId,
            summary?.DisplayName ?? employeeRowId,
            identities.Select(i => new ExternalIdentityItem(
                i.SourceSystem, i.ExternalId, i.Status.ToString(), i.Method.ToString(),
                i.Confidence, i.DisplayName, i.Email)).ToList()));
    }

    [HttpGet("users/search")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<IReadOnlyList<UserSearchResultItem>>> SearchUsers(
        [FromQuery] string? term,
        [FromQuery] int limit = 200,
        CancellationToken cancellationToken = default)
    {
        // term may be null, and limit is not clamped here; both go to the directory as received.
        var userIds = await _userDirectory.SearchUserIdsAsync(term, limit, cancellationToken);
        if (userIds.Count == 0)
            return Ok(Array.Empty<UserSearchResultItem>());

        // Users are fetched in one batch, then the ids are walked again in search order, so the
        // directory's ranking is kept and ids missing from the batch are dropped instead of
        // failing. For example, if the search returns [a, b, c] and the batch holds a and c, the
        // response lists a then c.
        var users = await _userDirectory.GetUsersBatchAsync(userIds, cancellationToken);
        var result = userIds
            .Select(id => users.TryGetValue(id, out var summary) ? summary : null)
            .Where(summary => summary is not null)
            .Select(summary => new UserSearchResultItem(
                summary!.UserId,
                summary.UserName,
                summary.DisplayName,
                summary.Email))
            .ToList();

        return Ok(result);
    }

    /// <summary>
    /// Поиск сотрудников по FullName и Email: объединение найденных rowId без дублей
    /// и пакетная загрузка сводок только для них.
    /// </summary>
    [HttpGet("employees/search")]
    [Authorize(Roles = "Admin")]
    [ProducesResponseType(typeof(IReadOnlyList<EmployeeSummaryResponse>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<EmployeeSummaryResponse>>> SearchEmployees(
        [FromQuery] string? term,
        [FromQuery] int? limit,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(term))
            return Ok(Array.Empty<EmployeeSummaryResponse>());

        // A missing limit defaults to 50, and any value is clamped to 1..200: limit=0 becomes 1
        // and limit=1000 becomes 200.
        var effectiveLimit = Math.Clamp(limit ?? 50, 1, 200);

        // только rowId, без Dto
        var byName = await _propertyReader.SearchEmployeeRowIdsByPropertyAsync(
            "FullName", term, effectiveLimit, cancellationToken);
        // The email search is also capped at effectiveLimit, so up to twice that many ids arrive
        // before merging. Name matches come first, and Distinct keeps the first occurrence, so an
        // id found both ways keeps its name position. Ordinal comparison keeps ids that differ
        // only by case apart. With limit 2, byName [e1, e2] and byEmail [e2, e3] merge to [e1, e2,
        // e3], and Take cuts that to [e1, e2].
        var byEmail = await _propertyReader.SearchEmployeeRowIdsByPropertyAsync(
            "Email", term, effectiveLimit, cancellationToken);

        // объединяем без дублей в пределах `effectiveLimit`
        var orderedIds = byName.Concat(byEmail)
            .Distinct(StringComparer.Ordinal)
            .Take(effectiveLimit)
            .ToList();

        // An empty merge skips the batch summary call entirely.
        if (orderedIds.Count == 0)
            return Ok(Array.Empty<EmployeeSummaryResponse>());

        // batch-fetch summaries только для найденных
        var summaries = await _propertyReader.GetSummariesBatchAsync(orderedIds, cancellationToken);

        // сохраняем порядок найденных id
        var result = orderedIds
            .Where(id => summaries.ContainsKey(id))
            .Select(id => IdentityDtoMappers.ToResponse(summaries[id]))
            .ToList();

        // Ids that have no summary in the batch are skipped, so the list can be shorter than
        // orderedIds while keeping their order.
        return Ok(result);
    }

    [HttpGet("unmapped")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<IReadOnlyList<UnmappedResourceResponse>>> ListUnmapped(
        [FromQuery] int take = 100,
        CancellationToken cancellationToken = default)
    {
        // take defaults to 100 and is clamped to 1..500 before reaching the service.
        var clamped = Math.Clamp(take, 1, 500);
        var pending = await _unmappedResourceService.ListPendingAsync(clamped, cancellationToken);

        // Pre-load summaries для suggested EmployeeRowId — фронт показывает имя, а не просто id.
        var suggestedIds = pending
            .Select(resource => resource.SuggestedEmployeeRowId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The batch call is skipped when no pending row carries a suggestion, and an empty
        // dictionary stands in so the lookup below needs no special case.
        var summaries = suggestedIds.Count > 0
            ? await _propertyReader.GetSummariesBatchAsync(suggestedIds, cancellationToken)
            : new Dictionary<string, WelveLia.Application.Identity.Models.EmployeeSummary>();

        var result = pending
            .Select(resource =>
            {
                // The ?? string.Empty keeps TryGetValue from receiving a null key, which
                // Dictionary rejects; on a miss s stays null, and the display name and department
                // are sent as null.
                summaries.TryGetValue(resource.SuggestedEmployeeRowId ?? string.Empty, out var s);
                return new UnmappedResourceResponse(
                    resource.Id,
                    resource.SourceSystem,
                    resource.SourceContextKey,
                    resource.RawResource,
                    resource.Occurrences,
                    resource.FirstSeenAt,
                    resource.LastSeenAt,
                    resource.SuggestedEmployeeRowId,
                    resource.SuggestedConfidence,
                    resource.SuggestedMethod?.ToString(),
                    s?.DisplayName,
                    s?.Department);
            })
            .ToList();

        return Ok(result);
    }

    [HttpGet("unmapped/count")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<UnmappedPendingCountResponse>> CountUnmapped(CancellationToken cancellationToken)
    {
        // Counts pending rows without loading them, unlike ListUnmapped.
        var count = await _unmappedResourceService.CountPendingAsync(cancellationToken);
        return Ok(new UnmappedPendingCountResponse(count));
    }

    [HttpPost("unmapped/{id:guid}/assign")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> AssignUnmapped(
        Guid id,
        [FromBody] AssignUnmappedRequest body,
        CancellationToken cancellationToken)
    {
        var unmapped = await _unmappedResourceService.GetByIdAsync(id, cancellationToken);
        if (unmapped is null) return NotFound();
        // A row that already has ResolvedAt set answers 422, so a resolved resource is not
        // assigned a second time.
        if (unmapped.ResolvedAt.HasValue)
            return UnprocessableEntity(new { error = "alreadyResolved", message = "Запись уже разрешена" });

        var adminId = _currentUser.GetUserId();

        // Records the raw resource for the employee chosen in the body, with method
        // ManualAssignment, full confidence 1.0 and the calling admin as actor. RawResource fills
        // two argument positions, and the last two optional values are null.
        await _identityService.AddOrUpdateAsync(
            body.EmployeeRowId,
            unmapped.SourceSystem,
            unmapped.RawResource,
            AI.Models.Ocel.IdentityMatchMethod.ManualAssignment,
            1.0f,
            adminId,
            unmapped.RawResource,
            null,
            null,
            cancellationToken);

        // Resolution is keyed by source system, context key and raw resource rather than by row
        // id. It runs only after the identity write, so a failure in AddOrUpdateAsync leaves the
        // row pending.
        await _unmappedResourceService.MarkResolvedAsync(
            unmapped.SourceSystem, unmapped.SourceContextKey, unmapped.RawResource, cancellationToken);

        _logger.LogInformation(
            "Unmapped {Id} назначен Employee={EmployeeRowId} админом {AdminId}",
            id, body.EmployeeRowId, adminId);

        return NoContent();
    }

    [HttpPost("unmapped/{id:guid}/dismiss")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DismissUnmapped(Guid id, CancellationToken cancellationToken)
    {
        var unmapped = await _unmappedResourceService.GetByIdAsync(id, cancellationToken);
        if (unmapped is null) return NotFound();

        // Marks the row resolved using the same key as AssignUnmapped, but writes no identity.
        await _unmappedResourceService.MarkResolvedAsync(
            unmapped.SourceSystem, unmapped.SourceContextKey, unmapped.RawResource, cancellationToken);

        return NoContent();
    }
}
