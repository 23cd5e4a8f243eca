/*
 * Declares the contracts for the mining services and the option records some of them take. Most
 * services read a list of event traces directly, and several also take another service's output. A
 * caller therefore runs performance analysis before value analysis and KPI evaluation, and scores
 * case risk before forecasting. The forecast and the risks then feed into recommendations.
 * Discovery yields Petri nets, and process trees can be converted into them; a Petri net is what
 * the conformance and alignment checks take as their reference model. Entity resolution is the
 * only asynchronous contract and accepts a cancellation token.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Kpi;
using WelveLia.Mining.Models.Prescription;
using WelveLia.Mining.Models.Risk;
using WelveLia.Mining.Models.StableLayout;
using WelveLia.Mining.Models.WhatIf;
using WelveLia.Mining.Algorithms;

namespace WelveLia.Mining.Abstractions;

/// <summary>
/// Both thresholds are nullable and default to null, so a caller may give an absolute edge count, a
/// percentage, both or neither; the implementing builder decides how they apply.
/// </summary>
public sealed record DfgOptions(int? MinEdgeFrequency = null, double? MinEdgePercent = null);
/// <summary>
/// Positional record with defaults, so new HeuristicMinerOptions() gives a dependency threshold of
/// 0.5, a minimum activity frequency of 1 and an AND threshold of 0.65; a with expression changes
/// one value and keeps the rest.
/// </summary>
public sealed record HeuristicMinerOptions(double DependencyThreshold = 0.5, int MinActivityFrequency = 1, double AndThreshold = 0.65);
public sealed record InductiveMinerOptions(double NoiseThreshold = 0.2, int MinActivityFrequency = 1);

public interface IVariantAnalysisService
{
    IReadOnlyList<ProcessVariant> ExtractVariants(IReadOnlyList<EventTrace> traces, int? maxVariants = null);
    ProcessVariant FindHappyPath(IReadOnlyList<EventTrace> traces);
}

public interface IPerformanceAnalysisService
{
    PerformanceAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PeriodGranularity? granularity = null);
}

public interface IResourceAnalysisService
{
    ResourceAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PeriodGranularity? granularity = null);
}

public interface IValueAnalysisService
{
    ValueAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PerformanceAnalysisResult performance);
}

public interface IMiningDiscoveryService
{
    DirectlyFollowsGraph BuildDfg(IReadOnlyList<EventTrace> traces, DfgOptions? options = null);
    PetriNet DiscoverWithHeuristicMiner(IReadOnlyList<EventTrace> traces, HeuristicMinerOptions? options = null);
    /// <summary>
    /// Overload taking prepared miner input instead of raw traces, with the same optional options.
    /// </summary>
    PetriNet DiscoverWithHeuristicMiner(HeuristicMinerInput input, HeuristicMinerOptions? options = null);
    InductiveMinerResult DiscoverWithInductiveMiner(DirectlyFollowsAggregates aggregates, InductiveMinerOptions? options = null);
    PetriNet ToPetriNet(ProcessTree tree);
    BpmnGraph ToBpmnGraph(ProcessTree tree);
}

public interface IConformanceService
{
    ConformanceResult CheckConformance(PetriNet referenceModel, IReadOnlyList<EventTrace> traces);
    AlignmentConformanceResult CheckAlignment(PetriNet referenceModel, IReadOnlyList<EventTrace> traces);
}

public interface IStableLayoutService
{
    GlobalLayoutModel BuildModel(IReadOnlyList<EventTrace> traces);
}

public interface IEntityResolutionService
{
    Task<IReadOnlyList<EntityMatch>> ResolveEntitiesAsync(
        IReadOnlyList<string> miningActivities,
        IReadOnlyList<ProcessStepRef> mapSteps,
        CancellationToken cancellationToken = default);
}

public interface ICaseRiskService
{
    /// <summary>
    /// The three optional dictionaries are keyed by case id and let a caller supply remaining-time,
    /// breach-probability and risk-factor values per case; slaHours may be null.
    /// </summary>
    CaseRiskResult Score(
        IReadOnlyList<EventTrace> referenceTraces,
        IReadOnlyList<EventTrace> runningCases,
        DateTime asOfUtc,
        double? slaHours,
        IReadOnlyDictionary<string, double>? remainingOverrideByCaseId = null,
        IReadOnlyDictionary<string, double>? breachProbabilityOverrideByCaseId = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? riskFactorsByCaseId = null);
}

public interface IForwardForecastService
{
    ForwardForecastResult Forecast(
        IReadOnlyList<CaseRisk> runningRisks,
        IReadOnlyList<ThroughputEntry> throughput,
        double? slaHours,
        int horizonDays);
}

public interface IKpiEvaluationService
{
    KpiEvaluationResult Evaluate(
        IReadOnlyList<KpiTarget> targets,
        IReadOnlyList<EventTrace> traces,
        PerformanceAnalysisResult performance);
}

public interface IWhatIfService
{
    WhatIfResult Simulate(
        IReadOnlyList<EventTrace> traces,
        WhatIfScenario scenario,
        double? slaHours);
}

public interface IPrescriptiveService
{
    RecommendationResult Recommend(
        ForwardForecastResult forecast,
        IReadOnlyList<CaseRisk> risks,
        double? slaHours);
}
