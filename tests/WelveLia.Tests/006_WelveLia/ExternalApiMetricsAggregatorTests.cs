using System.Diagnostics.Metrics;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Services.Telemetry.ExternalApi;
using Xunit;

namespace WelveLia.Tests.Server;

public class ExternalApiMetricsAggregatorTests
{
    sealed class Aggregating : BaseExporter<Metric>
    {
        public ExternalApiMetric[] Result = [];
        public override ExportResult Export(in Batch<Metric> batch)
        {
            var aggregator = new ExternalApiMetricsAggregator();
            foreach (var metric in batch) aggregator.Add(metric);
            Result = aggregator.Aggregate();
            return ExportResult.Success;
        }
    }

    // External API durations are counted per endpoint and millisecond bucket, 5xx as errors; other routes stay out.
    [Fact]
    public void Add_CountsExternalApiRequestsPerBucket()
    {
        var exporter = new Aggregating();
        using var meter = new Meter("ext-api-test");
        using (var provider = Sdk.CreateMeterProviderBuilder().AddMeter(meter.Name)
                   .AddView("d", new ExplicitBucketHistogramConfiguration { Boundaries = [0.1, 1] })
                   .AddReader(new BaseExportingMetricReader(exporter)).Build())
        {
            var duration = meter.CreateHistogram<double>("d");
            KeyValuePair<string, object?>[] Tags(string route, int status) =>
                [new("http.route", route), new("http.request.method", "GET"), new("http.response.status_code", status)];
            duration.Record(0.05, Tags("/api/external/v1/maps", 200));
            duration.Record(0.5, Tags("/api/external/v1/maps", 200));
            duration.Record(0.6, Tags("/api/external/v1/maps", 503));
            duration.Record(0.05, Tags("/api/external/v1/health", 200));
            duration.Record(0.05, Tags("/api/maps", 200));
            provider.ForceFlush();
        }

        var rows = exporter.Result.OrderBy(r => r.UpperBoundMs).ThenBy(r => r.ErrorsCount).ToArray();
        Assert.All(rows, r => Assert.Equal("GET api/external/v1/maps", r.Endpoint));
        Assert.Equal([(0d, 100d, 1L, 0L), (100d, 1000d, 2L, 1L)],
            rows.Select(r => (r.LowerBoundMs, r.UpperBoundMs, r.RequestsCount, r.ErrorsCount)));
    }
}
