/*
 * Exposes two authenticated GET endpoints under api/v0/home. Each builds a UserDto from the
 * request's claims principal and passes it, with the request's cancellation token, to the
 * process-map dashboard service. The full dashboard endpoint also times that service call and logs
 * the size of each returned collection, while the spaces endpoint returns the service result
 * unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.ProcessMapDashboard;
using WelveLia.Shared.ViewModels;
using WelveLia.UserAuth;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UserDto = WelveLia.Services.Interfaces.Core.Identity.Users.UserDto;

namespace WelveLia.ApiControllers.ProcessModeling.Home;

/// <summary>
/// Both actions inherit the controller-level authorization, blocked-token and licence filters, and
/// each action also requires the same view permission key.
/// </summary>
[Route("api/v0/home")]
[ApiController]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
public class HomeController : ControllerBase
{
    /// <summary>
    /// Assigned once in the constructor from dependency injection and only read afterwards.
    /// </summary>
    private IProcessMapDashboardService _processMapDashboardService;
    private ILogger<HomeController> _logger;

    public HomeController(
        IProcessMapDashboardService processMapDashboardService, ILogger<HomeController> logger)
    {
        _processMapDashboardService = processMapDashboardService;
        _logger = logger;
    }

    /// <summary>
    /// Gets a complete dashboard overview including spaces, approvals, and unpublished maps for the current user.
    /// This endpoint aggregates data from multiple sources to provide a comprehensive dashboard view.
    /// </summary>
    [HttpGet("dashboard")]
    [ActionAccessByPermission("ModuleProcessMapPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(ProcessMapDashboardsDto), StatusCodes.Status200OK)]
    public async Task<ProcessMapDashboardsDto> GetDashboard(CancellationToken cancellationToken)
    {
        // The same instance supplies the Id for both log entries and is the user passed to the
        // service call.
        var user = new UserDto(User);

        _logger.LogInformation("Loading dashboard for user {UserId}", user.Id);

        // The timer starts after the first log entry, so the elapsed time covers only the service
        // call.
        var stopWatch = Stopwatch.StartNew();

        var response = await _processMapDashboardService.GetAllDashboards(user, cancellationToken);

        stopWatch.Stop();

        // The N format uses the current culture's number decimals, so 1.2345 s prints as 1.23 when
        // that is two. The four counts are read from the response after timing stops.
        _logger.LogInformation("Dashboard loaded for user {UserId} in {ElapsedSeconds:N}s.:\r\n" +
                               "    {NumberOfSpaces} space(s)\r\n" +
                               "    {NumberOfApprovedMaps} map(s) approved\r\n" +
                               "    {NumberOfReadyToPublishMaps} map(s) need to review\r\n" +
                               "    {NumberOfNeedToRevisionMaps} map(s) need to revision",
            user.Id, stopWatch.Elapsed.TotalSeconds,
            response.Spaces.Count, response.Approvals.Count,
            response.ReadyToPublish.Count, response.NeedsRevision.Count);

        return response;
    }

    /// <summary>
    /// Gets a spaces-only dashboard for the current user.
    /// </summary>
    [HttpGet("spaces")]
    [ActionAccessByPermission("ModuleProcessMapPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(IReadOnlyCollection<SpaceDashboardDto>), StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<SpaceDashboardDto>> GetSpaces(CancellationToken cancellationToken)
    {
        // Unlike GetDashboard, this builds the UserDto inline and neither logs nor times the call.
        var response =
            await _processMapDashboardService.GetSpacesDashboard(new UserDto(User), cancellationToken);

        return response;
    }
}
