/*
 * Collects UI telemetry from signed-in users. Tracked events are queued to a channel, per-user UI
 * settings are saved, and an analytics zip can be streamed for download. The track action only
 * writes to ChannelWriter<UserActionsEvent>, so the request completes once the event is queued,
 * and whatever reads the channel handles it afterwards. Both writes take the user id by wrapping
 * the request's ClaimsPrincipal in UserDto.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Models.Requests;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Telemetry.HostedServices;
using WelveLia.UserAuth;
using System.Threading.Channels;

namespace WelveLia.ApiControllers.UiTracking;

[ApiController]
[Route("api/v0/ui-tracking/[action]")]
[Authorize]
[CheckBlockedTokens]
[Tags("UI Tracking API")]
public class UiTrackingController : Controller
{
    private IDateTimeProvider timeProvider;
    private IAnalyticMetricsCollector metricsCollector;
    private IUserUiSettingsService userUiSettingsService;
    private ChannelWriter<UserActionsEvent> userActionsWriter;

    public UiTrackingController(IDateTimeProvider timeProvider,
        IAnalyticMetricsCollector metricsCollector,
        IUserUiSettingsService userUiSettingsService,
        ChannelWriter<UserActionsEvent> userActionsWriter)
    {
        this.timeProvider = timeProvider;
        this.metricsCollector = metricsCollector;
        this.userUiSettingsService = userUiSettingsService;
        this.userActionsWriter = userActionsWriter;
    }

    [HttpPost]
    [ActionName("track")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> GetAllocations([FromBody] string[] events,
        CancellationToken cancelToken)
    {
        // WriteAsync may wait for space if the channel cannot accept the item at once. cancelToken
        // ends that wait when the request is aborted.
        await userActionsWriter.WriteAsync(new UserActionsEvent(new UserDto(User).Id, events), cancelToken);

        return Ok();
    }

    [HttpPost]
    [ActionName("ui-settings")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> SaveUiSettings([FromBody] SaveUiSettingsRequest request, CancellationToken cancellationToken)
    {
        // The user id is converted to a string for the settings service, while the tracking event
        // receives it unconverted.
        await userUiSettingsService.SaveSettings(new UserDto(User).Id.ToString(), request, cancellationToken);
        return Ok();
    }


    [HttpGet]
    [ActionName("get-analysis")]
    [Produces("application/zip")]
    public IResult DownloadUxAnalytics(CancellationToken token)
    {
        // Request.Host.Host is the host name from the request without the port, so it holds an IP
        // only when the client addressed the server by IP. The name follows
        // UX_analysis_{host}_{dd-MM-yyyy}.zip, with the date taken from the provider's UTC clock.
        var ipAddress = Request.Host.Host;
        var formattedData = timeProvider.UtcNow.ToString("dd-MM-yyyy");
        var fileName = $"UX_analysis_{ipAddress}_{formattedData}.zip";

        async Task WriteFileToStream(Stream output)
        {
            await metricsCollector.Collect(output, token);
        }

        // Results.Stream calls the local function when the response is written, so Collect writes
        // straight into the response body using the request's cancellation token.
        return Results.Stream(WriteFileToStream, "application/zip", fileName);
    }
}
