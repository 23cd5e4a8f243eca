namespace WelveLia.AI.Persistence.Entities;

/// Artifact of an analysis result.
public class ProcessSnapshot
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    /// Currently the only legal label. WindowFrom/WindowTo carry the case window.
    public string SourceKind { get; set; } = "time-window";
    /// <summary>
    /// WindowFrom and WindowTo are nullable even for the time-window kind, so readers must handle
    /// missing bounds.
    /// </summary>
    public DateTime? WindowFrom { get; set; }
    public DateTime? WindowTo { get; set; }
    public Guid? RunId { get; set; }
    public Guid? RootMapId { get; set; }
    public string? HierarchyManifestJson { get; set; }
    public string? BpmnAnchorsJson { get; set; }
    public string? VariantsJson { get; set; }
    /// Advisory diagnostics persisted with this snapshot, e.g. unsupported construct handling.
    public string? ConversionDiagnosticsJson { get; set; }
    /// Structural-safety caps:
    /// the produced graph is a budgeted subset of what the mined model defines. False for every
    /// legacy row and for every normal-size snapshot — absence means "shown in full".
    public bool IsTruncated { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// DfgJson and MetricsJson default to "{}", so rows that never set them hold an empty JSON
    /// object rather than null.
    /// </summary>
    public string DfgJson { get; set; } = "{}";
    public string MetricsJson { get; set; } = "{}";
    public string Label { get; set; } = string.Empty;

    /// Inline interchange representation of the discovered "as-is" process model for this snapshot's window — a Petri net
    /// derived server-side from the converted BPMN document at snapshot-save time, the same process-warehouse JSON shape the
    /// operator returns from processMining (process_tree / initial_marking / final_markings / diagnostics). Holding it here
    /// is what makes GET /process-snapshots/{id} self-contained: the merged model travels with its snapshot.
    /// Null for legacy snapshots saved before this change — the app's SnapshotResponse omits
    /// the field then (null or empty is omitted).
    public string? PetriNetJson { get; set; }
}
