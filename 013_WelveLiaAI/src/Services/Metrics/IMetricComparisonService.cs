namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// The same query runs once per cohort and sharedFilters apply to both runs. objectType and topN
/// may be null.
/// </summary>
public interface IMetricComparisonService
{
    /// <summary>
    /// Side-by-side <b>cohort</b> comparison over one measure: the same query run
    /// twice — cohort A vs cohort B — joined on the value.
    /// </summary>
    Task<MetricComparisonResult> CompareAsync(
        Guid businessProcessId,
        ProcessMeasure measure,
        ProcessDimension dimension,
        IReadOnlyList<MetricFilter> sharedFilters,
        ComparisonCohort cohortA,
        ComparisonCohort cohortB,
        string? objectType,
        int? topN,
        CancellationToken cancellationToken);
}
