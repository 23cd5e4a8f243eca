namespace WelveLia.AI.Services.Discovery;

/// <summary>Stable, single-definition keys for the standard workspace slots modules share via
/// <see cref="DiscoveryContext.Set{T}"/>/<c>Get{T}</c> — one constant per producer/consumer area so
/// the runner, lineage and steering engine can refer to a workspace entry without each re-declaring
/// the same raw string and silently drifting on a typo.</summary>
public static class ContextKeys
{
    /// <summary>Mined conformance against a map's authored (intent) model — the complement of the
    /// learned/executed "as-is" slot, and the key <c>SteeringEngine</c>'s fitness thresholds read.</summary>
    public const string ModelQuality = "conformance.modelQuality";

    /// <summary>DFG on <see cref="DiscoveryContext.Traces"/> — the same structure, derived from
    /// whichever traces are in context (discovery's as-is process, or ad-hoc traces for what-if).</summary>
    public const string Dfg = "mining.dfg";

    /// <summary>Variant groups on the context traces — same reasoning as <see cref="Dfg"/>.</summary>
    public const string Variants = "mining.variants";

    /// <summary>Activity-to-map-step match result.</summary>
    public const string Matches = "entity.matches";

    /// <summary>Map id produced by PIG (learned from traces / enriched with BPMN / built new).</summary>
    public const string PigMapId = "pig.processMapId";

    /// <summary>Drift report vs the prior map.</summary>
    public const string DriftReport = "drift.report";

    /// <summary>Anomaly results.</summary>
    public const string Anomalies = "anomaly.results";

    /// <summary>Insights produced.</summary>
    public const string Insights = "insight.results";

    /// <summary>Action requests queued.</summary>
    public const string Actions = "action.requests";

    /// <summary>The parsed <c>EventTrace</c> list for the run (one per case).</summary>
    public const string Traces = "mining.traces";

    /// <summary>Number of distinct cases.</summary>
    public const string TraceCount = "mining.traceCount";

    /// <summary>Per-resource performance breakdown (capacity view).</summary>
    public const string ResourceAnalysis = "mining.resourceAnalysis";

    /// <summary>Activity/path performance (SLA + bottlenecks + idle gaps).</summary>
    public const string PerformanceAnalysis = "mining.performanceAnalysis";

    /// <summary>Quantified value opportunities (time returned + hours/FTE/savings) — the leadership view.</summary>
    public const string ValueAnalysis = "value.analysis";

    /// <summary>KPI evaluation (mined facts vs each configured KPI, vs its exec target by period).</summary>
    public const string KpiEvaluation = "kpi.evaluation";

    /// <summary>Per-running-case remaining-time + breach-likelihood risk, ranked.</summary>
    public const string CaseRisk = "risk.cases";

    /// <summary>Forward Monte-Carlo remaining-time forecasts for live cases.</summary>
    public const string ForwardForecast = "forecast.forward";

    /// <summary>Historical predictive back-test accuracy (RetroCL).</summary>
    public const string Backtest = "predictive.backtest";

    /// <summary>
    /// Values must stay unique across this class. Two constants with the same string would read and
    /// overwrite one workspace slot.
    /// </summary>
    public const string IngestionJobId = "ingestion.jobId";

    public const string IngestionJobMetadata = "ingestion.jobMetadata";

    /// <summary>
    /// Petri net, process tree and DFG each have their own slot, so one producer does not overwrite
    /// another's model form.
    /// </summary>
    public const string PetriNet = "mining.petriNet";

    public const string ProcessTree = "mining.processTree";

    public const string Algorithm = "mining.algorithm";

    public const string NoiseEstimate = "mining.noiseEstimate";

    /// <summary>
    /// Sits under the mining prefix and is separate from ModelQuality. The steering engine's
    /// fitness thresholds read ModelQuality, not this key.
    /// </summary>
    public const string Fitness = "mining.fitness";

    public const string LogStatistics = "mining.logStatistics";

    public const string ConformanceDeviations = "conformance.deviations";

    public const string ConformanceMethod = "conformance.method";

    public const string Alignments = "conformance.alignments";

    public const string RootCauses = "rca.rootCauses";

    /// <summary>
    /// The ocpm prefix marks object-centric results, kept apart from the mining slots such as Dfg.
    /// </summary>
    public const string OcDfg = "ocpm.ocDfg";

    public const string ObjectLifecycles = "ocpm.objectLifecycles";

    public const string Perspectives = "ocpm.perspectives";

    /// <summary>
    /// Shares the mining.dfg prefix with Dfg and EnrichedDfg, so any match by prefix instead of
    /// exact key picks up all three.
    /// </summary>
    public const string DfgCycles = "mining.dfg.cycles";

    public const string EnrichedDfg = "mining.dfg.enriched";

    public const string NarrationHeadlines = "narration.headlines";

    public const string SnapshotId = "ocel.snapshotId";

    public const string ResourceIdentityMap = "identity.resourceMap";

    public const string CompletenessReport = "completeness.report";

    /// <summary>
    /// Under the ocel prefix with SnapshotId. The prefix names the area and carries no ordering
    /// between keys.
    /// </summary>
    public const string ReuseMaterializedOcel = "ocel.reuseMaterialized";
}
