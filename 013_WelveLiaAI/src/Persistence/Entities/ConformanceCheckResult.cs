namespace WelveLia.AI.Persistence.Entities;

/// Full least-error run-to-model alignment of a run log against the as-is BPMN. Cached: recomputed
/// only on source rotation. Completeness and deviations are reported separately.
public class ConformanceCheckResult
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    public Guid BpmnSnapshotId { get; set; }
    /// <summary>
    /// BpmnSnapshotId and LogSnapshotId together identify which model and which log this cached
    /// result belongs to.
    /// </summary>
    public Guid LogSnapshotId { get; set; }
    public double Fitness { get; set; }
    /// Escaping-edges precision: what fraction of the model the log's behavior covers (1 = the log does nothing the
    /// model forbids). Completeness/Precision, Central already &lt;20, field "p" (split in v1_23).
    public double Precision { get; set; }
    /// DeviationsJson — JSON array of DeviationEntry.
    public string DeviationsJson { get; set; } = "[]";
    /// <summary>
    /// Keep DeviationCount in step with DeviationsJson. Example for the variant fields below: 100
    /// runs over three variants with 80, 15 and 5 runs and a cap of 2 give VariantCount 3,
    /// CappedVariantCount 2 and AlignmentCoverage 0.95.
    /// </summary>
    public int DeviationCount { get; set; }
    /// Distinct process variants in the log — the denominator the capped alignment engine works over.
    public int VariantCount { get; set; }
    /// How many of those variants the engine actually aligned. When VariantCount exceeds the cap this is the cap,
    /// the unaligned tail keeps enter/exit markers, and the report says the alignment is partial.
    public int CappedVariantCount { get; set; }
    /// Fraction of recorded process runs the alignment covers, weighted by variant frequency:
    /// 1 = every variant was aligned (results complete), below 1 — the log was too rare-variant-rich and the
    /// engine capped, so the rarest behaviors are reported as enter/exit markers rather than verified (22 p.9.2).
    public double AlignmentCoverage { get; set; }
    /// Run-completeness fitness, 0..1 — how completely the FINISHED process runs travel the model; null when the
    /// log has no cases. 22 p.9.2: "how completed the process is" is reported apart from behavioral Fitness.
    public double? CompleteFitness { get; set; }
    /// <summary>
    /// Case counts are nullable like CompleteFitness above.
    /// </summary>
    public int? CompleteCaseCount { get; set; }
    public int? IncompleteCaseCount { get; set; }
    /// Ok | TimedOut — TimedOut: every figure below is null, the BPMN's size outran the model-construction budget
    /// (process-wide cap).
    public string Status { get; set; } = "Ok";
    /// Capped-alignment run shape — the numbers a support engineer reads first for a stuck check.
    /// Additive; empty "{}" on every pre-existing row.
    public string DiagnosticsJson { get; set; } = "{}";
    public DateTime ComputedAt { get; set; }
}
