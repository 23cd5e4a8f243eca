/*
 * Exports OpenTelemetry metric batches by picking the request-duration histograms, folding them
 * into per-endpoint latency buckets, and upserting the result into the
 * Telemetry.ExternalApiMetrics table. Each Export call uses a fresh aggregator, so nothing carries
 * over between batches; accumulation across batches happens in the database, where conflicting
 * rows add their counts. Exceptions while saving are logged and reported as an export failure
 * instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.ExternalApi;

internal sealed class ExternalApiMetricsExporter : BaseExporter<Metric>
{
    public const string RequestDurationMetricName = "http.server.request.duration";

    /// <summary>
    /// Values are in seconds; the aggregator multiplies by 1000, so 0.075 becomes a 75 ms bound.
    /// </summary>
    public static readonly double[] DurationBoundaries =
    [
        0.005, 0.01, 0.015, 0.02, 0.03, 0.04, 0.05, 0.075,
        0.1, 0.125, 0.15, 0.2, 0.25, 0.3, 0.4, 0.5,
        0.6, 0.75, 1.0, 1.25, 1.5, 2, 2.5, 3, 4, 5,
        7.5, 10, 15, 20, 30
    ];

    private ILogger<ExternalApiMetricsExporter> logger;
    private IDbContextFactory<TelemetryDbContext> contextFactory;

    public ExternalApiMetricsExporter(
        ILogger<ExternalApiMetricsExporter> logger,
        IDbContextFactory<TelemetryDbContext> contextFactory)
    {
        this.logger = logger;
        this.contextFactory = contextFactory;
    }

    public override ExportResult Export(in Batch<Metric> batch)
    {
        var aggregator = new ExternalApiMetricsAggregator();
        foreach (var metric in batch)
        {
            if (metric.Name == RequestDurationMetricName)
            {
                aggregator.Add(metric);
            }
        }

        var metrics = aggregator.Aggregate();
        // When no point matched, the database is skipped and no context is opened for an empty
        // insert.
        if (metrics.Length == 0)
        {
            return ExportResult.Success;
        }

        try
        {
            Save(metrics);
            return ExportResult.Success;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось сохранить метрики внешнего API.");
            return ExportResult.Failure;
        }
    }

    private void Save(ExternalApiMetric[] metrics)
    {
        // Five parallel arrays in the same order; unnest expands them side by side, so element i
        // of each array forms one row.
        var endpoints = metrics.Select(metric => metric.Endpoint).ToArray();
        var lowerBounds = metrics.Select(metric => metric.LowerBoundMs).ToArray();
        var upperBounds = metrics.Select(metric => metric.UpperBoundMs).ToArray();
        var requestCounts = metrics.Select(metric => metric.RequestsCount).ToArray();
        var errorCounts = metrics.Select(metric => metric.ErrorsCount).ToArray();
        
        using var dbContext = contextFactory.CreateDbContext();
        // Rows clash on endpoint and upper bound; on conflict only the two counts are added and
        // the stored LowerBoundMs is kept. The interpolated arrays are sent as parameters, not as
        // text in the SQL.
        dbContext.Database.ExecuteSqlInterpolated($"""
            insert into "Telemetry"."ExternalApiMetrics" as metric (
                "Endpoint",
                "LowerBoundMs",
                "UpperBoundMs",
                "RequestsCount",
                "ErrorsCount"
            )
            select
                unnest({endpoints}),
                unnest({lowerBounds}),
                unnest({upperBounds}),
                unnest({requestCounts}),
                unnest({errorCounts})
            on conflict (
                "Endpoint",
                "UpperBoundMs"
            )
            do update set
                "RequestsCount" = metric."RequestsCount" + excluded."RequestsCount",
                "ErrorsCount" = metric."ErrorsCount" + excluded."ErrorsCount"
            """);
    }
}
