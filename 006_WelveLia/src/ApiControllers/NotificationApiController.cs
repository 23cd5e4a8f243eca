/*
 * Serves the current notifications and marks chosen ones as read, under api/v0/get-notifications
 * and api/v0/read-notifications. The controller is guarded by [Authorize] and CheckBlockedTokens,
 * and each action also carries BaseLicensedResource.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces;
using WelveLia.UserAuth;
using WelveLia.ViewModels;

namespace WelveLia.ApiControllers;

[Authorize]
[CheckBlockedTokens]
[Route("api/v0/[action]")]
[Tags("Notifications API")]
[ApiController]
public class NotificationApiController : ControllerBase
{
    private readonly INotificationService _notificationService;

    public NotificationApiController(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    [HttpGet]
    [BaseLicensedResource]
    [ActionName("get-notifications")]
    public async Task<IActionResult> GetNotifications()
    {
        var response = await _notificationService.GetNotifications();
        return Ok(response);
    }

    [HttpPost]
    [BaseLicensedResource]
    [ActionName("read-notifications")]
    public async Task<IActionResult> ReadNotifications(InputModels.NotificationReadRequest request)
    {
        // Only the Ids collection is passed on, and success returns an empty 200.
        await _notificationService.ReadNotifications(request.Ids);
        return Ok();
    }
}
