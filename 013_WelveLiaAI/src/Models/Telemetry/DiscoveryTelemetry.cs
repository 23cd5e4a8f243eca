namespace WelveLia.AI.Models.Telemetry;

/// <summary>Aggregate counts over discovery pipeline runs; no ids or names.</summary>
public sealed record DiscoveryTelemetry
{
    public int Total { get; init; }
    public Dictionary<string, int> ByStatus { get; init; } = new();
    public Dictionary<string, int> ByTriggerSource { get; init; } = new();
    public Dictionary<string, int> ByDataSourceType { get; init; } = new();
    /// <summary>Null when no run recorded a duration.</summary>
    public long? DurationP50Ms { get; init; }
    public long? DurationP95Ms { get; init; }
    public long TotalSignals { get; init; }
    public double AvgSignals { get; init; }
    public static DiscoveryTelemetry Empty { get; } = new();
}

/// <summary>Aggregate counts over KPI targets, predictive run outputs, recommendations and risk models.</summary>
public sealed record PredictiveTelemetry
{
    public int KpiTargetsTotal { get; init; }
    public int BusinessProcessesWithKpiTargets { get; init; }
    public Dictionary<string, int> KpiTargetsByKind { get; init; } = new();
    public int RunsWithKpiResults { get; init; }
    public int RunsWithCaseRisk { get; init; }
    public int RunsWithForecast { get; init; }
    public int RunsWithValue { get; init; }
    public int RecommendationsTotal { get; init; }
    public int BusinessProcessesWithRecommendations { get; init; }
    public Dictionary<string, int> RecommendationsByStatus { get; init; } = new();
    public Dictionary<string, int> RecommendationsByEffectVerdict { get; init; } = new();
    public Dictionary<string, int> RecommendationsByEffectConfidence { get; init; } = new();
    public double ExpectedBenefitHoursTotal { get; init; }
    public double CausalAttributableHoursTotal { get; init; }
    public int RiskModelSamples { get; init; }
    public Dictionary<string, int> RiskModelByName { get; init; } = new();
    /// <summary>Sums, not averages: divide by <see cref="RiskModelSamples"/> / <see cref="BreachModelSamples"/>.</summary>
    public double RiskModelMaeHoursSum { get; init; }
    public double RiskModelBaselineMaeHoursSum { get; init; }
    public int BreachModelSamples { get; init; }
    public double BreachAucSum { get; init; }
    public double BreachBaselineAucSum { get; init; }
    public static PredictiveTelemetry Empty { get; } = new();
}
