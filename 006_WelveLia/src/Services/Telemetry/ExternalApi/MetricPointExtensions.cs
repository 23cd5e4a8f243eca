/*
 * Turns an OpenTelemetry HTTP metric point into an external API sample by reading the route,
 * method and status code from its tags. It returns null for points without a route, on the health
 * route, or outside the external API prefix.
 */
namespace WelveLia.Services.Telemetry.ExternalApi;

using System;
using OpenTelemetry.Metrics;

internal static class MetricPointExtensions
{
    /// <summary>
    /// Stored without its leading slash so it compares equal to routes, which are trimmed the same
    /// way.
    /// </summary>
    private static readonly string HealthRoute = "/api/external/v1/health".TrimStart('/');

    private const string ExternalApiRoutePrefix = "api/external/";

    public static ExternalApiMetricPoint? ToExternalApiMetricPoint(this in MetricPoint point)
    {
        string? route = null;
        string? method = null;
        var statusCode = 0;

        foreach (var tag in point.Tags)
        {
            switch (tag.Key)
            {
                case "http.route":
                    route = (tag.Value as string)?.TrimStart('/');
                    break;
                case "http.request.method":
                    method = tag.Value as string;
                    break;
                case "http.response.status_code":
                    // Only a boxed int counts; a missing status or one of another type stays 0,
                    // which is not an error.
                    statusCode = tag.Value is int code ? code : 0;
                    break;
            }
        }

        if (route is null
            || route.Equals(HealthRoute, StringComparison.OrdinalIgnoreCase)
            || !route.StartsWith(ExternalApiRoutePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The endpoint joins method and route, for example "GET api/external/v1/items". Only 5xx
        // statuses mark an error, so 4xx replies count as non-errors.
        return new ExternalApiMetricPoint($"{method} {route}", IsError: statusCode >= 500);
    }
}
