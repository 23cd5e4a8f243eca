using WelveLia.AI.Services.Metrics;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// The self-contained evidence packet behind one insight: the verdict and its summary, the facts,
/// the contributors, the value impact, the graph anchor, the analysis window and the charts.
/// </summary>
public sealed record InsightProofDossier(
    Guid InsightId,
    ProofVerdict Verdict,
    string VerdictSummary,
    IReadOnlyList<ProofFact> Facts,
    IReadOnlyList<ProofContributor> Contributors,
    ProofValueImpact? ValueImpact,
    GraphProofSpec? GraphProof,
    DateTime ComputedAtUtc,
    DateTime WindowFromUtc,
    DateTime WindowToUtc,
    IReadOnlyList<ProofChart>? Charts = null);
