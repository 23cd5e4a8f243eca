namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// The full union-join of two independently-filtered cohort aggregates along one dimension.
/// </summary>
/// <param name="ProvenanceA">Each cohort's returned <see cref="MetricProvenance"/>, surfaced
/// verbatim, since the two cohorts are queried separately.</param>
/// <param name="Rows">Union of both cohorts' dimension keys, ordered by descending
/// <see cref="MetricComparisonRow.AbsoluteDelta"/> magnitude, then ascending key for a stable
/// tie-break.</param>
public sealed record MetricComparisonResult(
    ProcessMeasure Measure,
    ProcessDimension Dimension,
    string CohortALabel,
    string CohortBLabel,
    IReadOnlyList<MetricComparisonRow> Rows,
    MetricProvenance ProvenanceA,
    MetricProvenance ProvenanceB);
