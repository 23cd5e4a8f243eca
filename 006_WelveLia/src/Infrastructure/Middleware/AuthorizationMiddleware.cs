/*
 * Post-processes responses after the rest of the pipeline has run. It turns a 403, or a 302
 * outside the listed sign-in paths, into a 403 with a JSON access-denied body. Because it inspects
 * the status only after _next returns, it sees the final code set downstream. It can change
 * nothing once the response has started.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using WelveLia.SerializationTypes.Responses;

namespace WelveLia.Infrastructure.Middleware;

public class AuthorizationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public AuthorizationMiddleware(RequestDelegate next, IStringLocalizer<SharedResource> localizer)
    {
        _next = next;
        _localizer = localizer;
    }

    public async Task Invoke(HttpContext context)
    {
        // Downstream runs first, so the status check below reflects what later middleware and the
        // endpoint set.
        await _next(context);

        // && binds tighter than ||. Every 403 is rewritten while the response has not started, but a
        // 302 is rewritten only when the path contains none of the three markers.
        if (!context.Response.HasStarted && (context.Response.StatusCode == StatusCodes.Status403Forbidden ||
            context.Response.StatusCode == StatusCodes.Status302Found &&
            !context.Request.Path.Value.Contains("ex-auth") &&
            !context.Request.Path.Value.Contains("signin-vk") &&
            !context.Request.Path.Value.Contains("signin-yandex")))
        {
            // A matching 302 becomes 403, so the client gets the JSON error body instead of the
            // redirect.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            // The message comes from the localized "AccessDenied" resource, and the other two
            // ErrorResponse arguments are left null.
            var response = new ErrorResponse(_localizer["AccessDenied"].ToString(), null, null);
            await context.Response.WriteAsync(JsonConvert.SerializeObject(response));
        }
    }
}
