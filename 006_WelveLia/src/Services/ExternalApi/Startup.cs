using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using WelveLia.Application.Interfaces.ExternalApi;
using WelveLia.Services.ExternalApi.V1;
using WelveLia.Services.Telemetry.ExternalApi;

namespace WelveLia.Services.ExternalApi;

internal static class Startup
{
    /// <summary>
    /// The external API's catalog queries, and its request-duration metrics stored by
    /// ExternalApiMetricsExporter in the exporter's buckets.
    /// </summary>
    internal static IServiceCollection AddExternalApiServices(this IServiceCollection services)
    {
        services.AddScoped<ICatalogsQueryService, CatalogsQueryService>();
        services.AddOpenTelemetry().WithMetrics(metrics => metrics
            .AddMeter("Microsoft.AspNetCore.Hosting")
            .AddView(ExternalApiMetricsExporter.RequestDurationMetricName,
                new ExplicitBucketHistogramConfiguration { Boundaries = ExternalApiMetricsExporter.DurationBoundaries })
            .AddReader(sp => new PeriodicExportingMetricReader(ActivatorUtilities.CreateInstance<ExternalApiMetricsExporter>(sp))));
        return services;
    }
}
