namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Runs one query. IMetricComparisonService runs the same kind of query twice, once for each
/// cohort.
/// </summary>
public interface IProcessMetricService
{
    /// <summary>
    /// Runs a metric query against event data for a business process's log.
    /// </summary>
    Task<MetricResult> QueryAsync(Guid businessProcessId, MetricQuerySpec spec, CancellationToken cancellationToken);
}

/// <summary>
/// Rate measures are fractions from 0 to 1, and sojourn measures are in minutes. ReworkReturnRate
/// is the broader of the two rework rates.
/// </summary>
public enum ProcessMeasure
{
    /// <summary>Distinct cases (trace count) matching the filters.</summary>
    CaseCount,

    /// <summary>Total event rows matching the filters.</summary>
    EventCount,

    /// <summary>Events per case.</summary>
    Frequency,

    /// <summary>Median sojourn, in minutes.</summary>
    SojournMedianMinutes,

    /// <summary>95th-percentile sojourn, in minutes.</summary>
    SojournP95Minutes,

    /// <summary>Average sojourn, in minutes.</summary>
    SojournAvgMinutes,

    /// <summary>Total sojourn, in minutes.</summary>
    SojournSumMinutes,

    /// <summary>Fraction of cases (0..1) that visited the selected activity more than once.</summary>
    ReworkRate,

    /// <summary>Entries into the selected activity, per incoming transition.</summary>
    TransitionFrequency,

    /// <summary>
    /// Fraction of cases (0..1) whose visit to the selected activity was followed later by a
    /// return visit. Broader than <see cref="ReworkRate"/>.
    /// </summary>
    ReworkReturnRate
}

/// <summary>
/// What to slice the measure by. <see cref="None"/> collapses to a single total row.
/// </summary>
public enum ProcessDimension
{
    /// <summary>
    /// None yields a single total row. Every other value yields one row per distinct value.
    /// </summary>
    None,
    Activity,
    CaseId,
    Day,
    Week,
    Month,

    /// <summary>The resource (performer) that recorded each event.</summary>
    Resource
}

/// <summary>
/// FromActivity and ToActivity name the two ends of a transition. Activity names one step.
/// </summary>
public enum MetricFilterField
{
    /// <summary>An activity.</summary>
    Activity,

    /// <summary>One case.</summary>
    CaseId,

    /// <summary>The resource (performer) that recorded an event.</summary>
    Resource,

    /// <summary>Transition source activity name.</summary>
    FromActivity,

    /// <summary>Transition target activity name.</summary>
    ToActivity
}
