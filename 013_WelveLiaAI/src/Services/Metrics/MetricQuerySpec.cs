namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// One query's parameter bundle.
/// </summary>
/// <param name="ObjectType">null means "all object types".</param>
/// <param name="TopN">Null means "return everything".</param>
public sealed record MetricQuerySpec(
    ProcessMeasure Measure,
    ProcessDimension Dimension,
    IReadOnlyList<MetricFilter> Filters,
    DateTime FromUtc,
    DateTime ToUtc,
    string? ObjectType,
    int? TopN = null)
{
    /// <summary>
    /// Optional connected-area narrowing. Null = no connected selection.
    /// </summary>
    public WelveLia.AI.Models.Graph.GraphAnalysisSelection? GraphSelection { get; init; }

    /// <summary>
    /// Period contract.
    /// </summary>
    public WelveLia.Mining.Models.PeriodScopeMode PeriodMode { get; init; }
}
