/*
 * Folds OpenTelemetry histogram points into per-endpoint latency buckets with request and error
 * counts, with bounds in milliseconds. Add may be called for several metrics, and counts for the
 * same endpoint and upper bound accumulate in one shared dictionary. Aggregate then turns every
 * bucket into an ExternalApiMetric.
 */
using OpenTelemetry.Metrics;
using WelveLia.Domain.Core.Telemetry.Entities;

namespace WelveLia.Services.Telemetry.ExternalApi;

internal sealed class ExternalApiMetricsAggregator
{
    public ExternalApiMetric[] Aggregate()
    {
        return _buckets.Select(bucket => new ExternalApiMetric
        {
            Endpoint = bucket.Key.Endpoint,
            LowerBoundMs = bucket.Value.LowerBoundMs,
            UpperBoundMs = bucket.Key.UpperBoundMs,
            RequestsCount = bucket.Value.RequestsCount,
            ErrorsCount = bucket.Value.ErrorsCount
        })
        .ToArray();
    }

    /// <summary>
    /// Adds the non-empty histogram buckets of the external API's points; bounds turn from seconds
    /// into milliseconds, the first bucket starting at 0.
    /// </summary>
    public void Add(Metric metric)
    {
        foreach (ref readonly var point in metric.GetMetricPoints())
        {
            // Points that do not map to an external API point are skipped; the mapping supplies
            // the endpoint and the error flag.
            if (point.ToExternalApiMetricPoint() is not { } api) continue;
            var lowerMs = 0d;
            foreach (var bucket in point.GetHistogramBuckets())
            {
                // Bounds arrive in seconds, so bounds 0.005 and 0.01 give buckets from 0 to 5 ms
                // and from 5 to 10 ms.
                var upperMs = bucket.ExplicitBound * 1000;
                if (bucket.BucketCount > 0)
                {
                    var counters = GetCounters(api.Endpoint, lowerMs, upperMs);
                    counters.RequestsCount += bucket.BucketCount;
                    if (api.IsError) counters.ErrorsCount += bucket.BucketCount;
                }
                // Advanced even for empty buckets, so each lower bound is the previous bound and
                // not the last non-empty one.
                lowerMs = upperMs;
            }
        }
    }

    private Counters GetCounters(
        string endpoint,
        double lowerBoundMs,
        double upperBoundMs)
    {
        // The lower bound is not part of the key; it comes from whichever call first creates the
        // entry.
        var key = (endpoint, upperBoundMs);
        
        if (_buckets.TryGetValue(key, out var counters))
        {
            return counters;
        }
        
        return _buckets[key] = new(lowerBoundMs);
    }

    private readonly Dictionary<(string Endpoint, double UpperBoundMs), Counters> _buckets = [];

    private sealed record Counters(double LowerBoundMs)
    {
        public long RequestsCount { get; set; }
        
        public long ErrorsCount { get; set; }
    }
}
