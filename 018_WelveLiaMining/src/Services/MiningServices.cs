using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Algorithms.StableLayout;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Kpi;
using WelveLia.Mining.Models.Prescription;
using WelveLia.Mining.Models.Risk;
using WelveLia.Mining.Models.StableLayout;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.Mining.Services;

// The services behind the mining contracts: each hands its call to the algorithm of the same job.

public sealed class MiningDiscoveryService(DfgBuilder dfg, HeuristicMiner heuristic, InductiveMiner inductive,
    ProcessTreeToPetriNet toPetri, ProcessTreeToBpmn toBpmn) : IMiningDiscoveryService
{
    public DirectlyFollowsGraph BuildDfg(IReadOnlyList<EventTrace> traces, DfgOptions? options = null) => dfg.Build(traces, options);
    public PetriNet DiscoverWithHeuristicMiner(IReadOnlyList<EventTrace> traces, HeuristicMinerOptions? options = null) =>
        heuristic.Discover(HeuristicMinerInput.FromDfg(dfg.Build(traces), LengthTwoLoopCounter.Count(traces)), options);
    public PetriNet DiscoverWithHeuristicMiner(HeuristicMinerInput input, HeuristicMinerOptions? options = null) => heuristic.Discover(input, options);
    public InductiveMinerResult DiscoverWithInductiveMiner(DirectlyFollowsAggregates aggregates, InductiveMinerOptions? options = null) =>
        inductive.Discover(aggregates, options);
    public PetriNet ToPetriNet(ProcessTree tree) => toPetri.Convert(tree);
    public BpmnGraph ToBpmnGraph(ProcessTree tree) => toBpmn.Convert(tree);
}

public sealed class ConformanceService(TokenReplayChecker replay, AlignmentChecker alignment) : IConformanceService
{
    public ConformanceResult CheckConformance(PetriNet referenceModel, IReadOnlyList<EventTrace> traces) => replay.Check(referenceModel, traces);
    public AlignmentConformanceResult CheckAlignment(PetriNet referenceModel, IReadOnlyList<EventTrace> traces) => alignment.Check(referenceModel, traces);
}

public sealed class VariantAnalysisService(VariantExtractor extractor) : IVariantAnalysisService
{
    public IReadOnlyList<ProcessVariant> ExtractVariants(IReadOnlyList<EventTrace> traces, int? maxVariants = null) => extractor.Extract(traces, maxVariants);
    public ProcessVariant FindHappyPath(IReadOnlyList<EventTrace> traces) =>
        extractor.FindHappyPath(traces) ?? throw new InvalidOperationException("The log has no variant.");
}

public sealed class ResourceAnalysisService : IResourceAnalysisService
{
    public ResourceAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PeriodGranularity? granularity = null) => ResourceAnalyzer.Analyze(traces, granularity);
}

public sealed class PerformanceAnalysisService : IPerformanceAnalysisService
{
    public PerformanceAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PeriodGranularity? granularity = null) => PerformanceAnalyzer.Analyze(traces, granularity);
}

public sealed class ValueAnalysisService : IValueAnalysisService
{
    public ValueAnalysisResult Analyze(IReadOnlyList<EventTrace> traces, PerformanceAnalysisResult performance) => ValueImpactAnalyzer.Analyze(traces, performance);
}

public sealed class KpiEvaluationService : IKpiEvaluationService
{
    public KpiEvaluationResult Evaluate(IReadOnlyList<KpiTarget> targets, IReadOnlyList<EventTrace> traces, PerformanceAnalysisResult performance) =>
        KpiEvaluator.Evaluate(targets, traces, performance);
}

public sealed class CaseRiskService : ICaseRiskService
{
    public CaseRiskResult Score(IReadOnlyList<EventTrace> referenceTraces, IReadOnlyList<EventTrace> runningCases, DateTime asOfUtc, double? slaHours,
        IReadOnlyDictionary<string, double>? remainingOverrideByCaseId = null,
        IReadOnlyDictionary<string, double>? breachProbabilityOverrideByCaseId = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? riskFactorsByCaseId = null) =>
        CaseRiskScorer.Score(referenceTraces, runningCases, asOfUtc, slaHours, remainingOverrideByCaseId, breachProbabilityOverrideByCaseId, riskFactorsByCaseId);
}

public sealed class ForwardForecastService : IForwardForecastService
{
    public ForwardForecastResult Forecast(IReadOnlyList<CaseRisk> runningRisks, IReadOnlyList<ThroughputEntry> throughput, double? slaHours, int horizonDays) =>
        ForwardForecaster.Forecast(runningRisks, throughput, slaHours, horizonDays);
}

public sealed class PrescriptiveService : IPrescriptiveService
{
    public RecommendationResult Recommend(ForwardForecastResult forecast, IReadOnlyList<CaseRisk> risks, double? slaHours) =>
        PrescriptiveRecommender.Recommend(forecast, risks, slaHours);
}

public sealed class WhatIfService : IWhatIfService
{
    public WhatIfResult Simulate(IReadOnlyList<EventTrace> traces, WhatIfScenario scenario, double? slaHours) => WhatIfSimulator.Simulate(traces, scenario, slaHours);
}

public sealed class StableLayoutService(VariantExtractor extractor) : IStableLayoutService
{
    public GlobalLayoutModel BuildModel(IReadOnlyList<EventTrace> traces)
    {
        var variations = VariationPreparer.Prepare(extractor.Extract(traces));
        var weights = VariationPreparer.BuildEdgeWeights(variations);
        var ranking = new GlobalRankingBuilder().Build(VariationPreparer.SortByImportance(variations, weights));
        var order = new GlobalOrderBuilder().Build(ranking, weights.ToDictionary(p => (p.Key.Source, p.Key.Target), p => p.Value));
        return new GlobalLayoutModel(GlobalLayoutModel.SchemaVersion, ranking.RankByActivity, order.RankOrders, order.BackboneActivities);
    }
}
