using System.Globalization;
using Microsoft.AspNetCore.Http;
using WelveLia.TaskMining.Read;

namespace WelveLia.Infrastructure.Middleware;

/// <summary>
/// Populates <see cref="EpochContext.RequestedEpochRunId"/> from the X-TaskMining-Epoch
/// request header for the current HTTP request.
/// Unparseable or non-positive header values are silently ignored.
/// </summary>
public class TaskMiningEpochMiddleware
{
    public const string HeaderName = "X-TaskMining-Epoch";

    private readonly RequestDelegate _next;

    public TaskMiningEpochMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext httpContext, EpochContext epochContext)
    {
        if (httpContext.Request.Headers.TryGetValue(HeaderName, out var headerValues))
        {
            // Several header values are joined with commas, so "3,4" fails to parse and is
            // ignored.
            var raw = headerValues.ToString();
            // "0" and "-2" parse but fail the positive check. A missing or rejected header leaves
            // RequestedEpochRunId unchanged.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epochId)
                && epochId > 0)
            {
                epochContext.RequestedEpochRunId = epochId;
            }
        }

        return _next(httpContext);
    }
}
