namespace WelveLia.Services.Telemetry.ExternalApi;

using System.Linq;
using WelveLia.Domain.Core.Telemetry.Entities;

internal static class HistogramPercentile
{
    /// <summary>
    /// Buckets must be sorted by bound. Returns null when the buckets hold no requests, including
    /// an empty array, so the fallback below always has a last bucket to read.
    /// </summary>
    public static double? Calculate(ExternalApiMetric[] bucketsAscending, double quantile)
    {
        var totalCount = bucketsAscending.Sum(bucket => bucket.RequestsCount);
        if (totalCount == 0)
        {
            return null;
        }

        var targetRank = quantile * totalCount;
        long cumulative = 0;

        foreach (var bucket in bucketsAscending)
        {
            // Empty buckets are passed over, so the division below never divides by zero.
            if (bucket.RequestsCount == 0 || cumulative + bucket.RequestsCount < targetRank)
            {
                cumulative += bucket.RequestsCount;
                continue;
            }

            if (double.IsPositiveInfinity(bucket.UpperBoundMs))
            {
                // The target rank falls into the open-ended overflow bucket; we can't interpolate.
                return bucket.LowerBoundMs;
            }

            // Example: buckets 0–100 (10) and 100–200 (10) at quantile 0.75 give rank 15; the
            // second bucket yields fraction 0.5, so 150 ms.
            var fraction = (targetRank - cumulative) / bucket.RequestsCount;
            return bucket.LowerBoundMs + ((bucket.UpperBoundMs - bucket.LowerBoundMs) * fraction);
        }

        // Rounding pushed the rank past the last populated bucket; report the upper bound of the last bucket.
        return bucketsAscending[bucketsAscending.Length - 1].UpperBoundMs;
    }
}
