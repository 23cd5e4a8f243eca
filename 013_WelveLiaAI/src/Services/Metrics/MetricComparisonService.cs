using WelveLia.Shared.Contracts;

namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Runs one <see cref="IProcessMetricService.QueryAsync"/> call per cohort sharing the same
/// <see cref="ProcessMeasure"/>/<see cref="ProcessDimension"/>/objectType and unions their
/// dimension keys into paired comparison rows.
/// </summary>
public sealed class MetricComparisonService(IProcessMetricService metricService) : IMetricComparisonService
{
    /// <summary>
    /// Sentinel substituted for a null <see cref="MetricRow.DimensionKey"/> (the unresolved bucket)
    /// while unioning the two cohorts' rows, then converted back to null in the returned rows.
    /// </summary>
    private const string NullKeySentinel = "\0__none__";

    private readonly IProcessMetricService _metricService = metricService;

    /// <summary>
    /// Cohort A is the baseline side, cohort B the comparison side; deltas are computed as B − A.
    /// Rows are ordered by descending absolute delta magnitude, then by key. The service cannot
    /// verify which cohort is the baseline; that assignment is the caller's responsibility.
    /// </summary>
    public async Task<MetricComparisonResult> CompareAsync(
        Guid businessProcessId,
        ProcessMeasure measure,
        ProcessDimension dimension,
        IReadOnlyList<MetricFilter> sharedFilters,
        ComparisonCohort cohortA,
        ComparisonCohort cohortB,
        string objectType,
        int? topN,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(cohortA);
        ArgumentNullException.ThrowIfNull(cohortB);

        // TopN is applied to each cohort's query separately. A key kept on one side but cut on the
        // other shows as missing there, with value 0.
        var specA = BuildSpec(measure, dimension, sharedFilters, cohortA, objectType, topN);
        var specB = BuildSpec(measure, dimension, sharedFilters, cohortB, objectType, topN);

        // The two queries run one after the other. If A fails or is cancelled, B is never queried.
        var resultA = await _metricService.QueryAsync(businessProcessId, specA, cancellationToken);
        var resultB = await _metricService.QueryAsync(businessProcessId, specB, cancellationToken);

        // Dictionary keys cannot be null, so the unresolved bucket joins through the sentinel.
        // ToDictionary throws if a result repeats a key, including two null keys.
        var mapA = resultA.Rows.ToDictionary(row => row.DimensionKey ?? NullKeySentinel);
        var mapB = resultB.Rows.ToDictionary(row => row.DimensionKey ?? NullKeySentinel);

        var unionKeys = mapA.Keys.Union(mapB.Keys, StringComparer.Ordinal);

        // Ties in delta magnitude sort by ordinal key, with the null key first.
        var rows = unionKeys
            .Select(key =>
            {
                // A missing side leaves its row null, which gives value 0 and a null sample size.
                var hasA = mapA.TryGetValue(key, out var rowA);
                var hasB = mapB.TryGetValue(key, out var rowB);

                return new MetricComparisonRow(
                    DimensionKey: key == NullKeySentinel ? null : key,
                    ValueA: rowA?.Value ?? 0,
                    ValueB: rowB?.Value ?? 0,
                    SampleSizeA: rowA?.SampleSize,
                    SampleSizeB: rowB?.SampleSize);
            })
            .OrderByDescending(row => Math.Abs(row.AbsoluteDelta))
            .ThenBy(row => row.DimensionKey, StringComparer.Ordinal)
            .ToList();

        return new MetricComparisonResult(measure, dimension, cohortA.Label, cohortB.Label, rows,
            resultA.Provenance, resultB.Provenance);
    }

    private static MetricQuerySpec BuildSpec(
        ProcessMeasure measure,
        ProcessDimension dimension,
        IReadOnlyList<MetricFilter> sharedFilters,
        ComparisonCohort cohort,
        string objectType,
        int? topN)
    {
        IReadOnlyList<MetricFilter> filters = cohort.ExtraFilters.Count == 0
            ? sharedFilters
            : [.. sharedFilters, .. cohort.ExtraFilters];

        return new MetricQuerySpec(measure, dimension, filters, cohort.FromUtc, cohort.ToUtc, objectType, topN);
    }
}
