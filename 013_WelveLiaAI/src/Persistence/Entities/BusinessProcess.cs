namespace WelveLia.AI.Persistence.Entities;

/// Design-time process object. One process — many analysis cases over it.
public class BusinessProcess
{
    public Guid Id { get; set; }
    /// Display name of the process (free text, not unique). Required, 1..100 characters.
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid OwnerUserId { get; set; }
    public Guid? IntentMapId { get; set; }
    /// <summary>
    /// A process created without an explicit value gets a 30-day default window.
    /// </summary>
    public int DefaultWindowDays { get; set; } = 30;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// Automatic-refresh mode: Reactive or Active; drives observability decisions (scheduling, auto-refresh).
    /// ObservabilityMode lives in its own column.
    public string Observability { get; set; } = "Reactive";
    /// UTC moment when the scheduler/migration automatically returns the process to Reactive; null — no deadline, manual only.
    public DateTime? ObservabilityResumeAt { get; set; }
    /// Mode before the last automatic change — lets the mode be returned to default from the UDT without a detour.
    public string? PreviousObservability { get; set; }
    /// Human-readable reason for the latest change (transparency requirement).
    public string? ObservabilityReason { get; set; }

    /// Explicit current reference period (named UTC snapshot) fixed by an analyst. Null = rolling default.
    public string? ReferencePeriodName { get; set; }
    /// <summary>
    /// These bounds and the set-by fields belong to the named reference period above. With a null
    /// name, the rolling default applies instead.
    /// </summary>
    public DateTime? ReferencePeriodFromUtc { get; set; }
    public DateTime? ReferencePeriodToUtc { get; set; }
    public Guid? ReferencePeriodSetByUserId { get; set; }
    public DateTime? ReferencePeriodSetAt { get; set; }

    /// Rule for versioning processes of type ProcessType; method doesn't check a constraint.
    public string MapVersionPolicy { get; set; } = "WindowEnd";

    /// <summary>
    /// EventTypes and KpiTargets are init-only and start empty, so callers add to the lists rather
    /// than replace them. An empty EventTypes list does not meet the one-case-initiator requirement
    /// stated above.
    /// </summary>
    public List<BusinessProcessEventType> EventTypes { get; init; } = [];
    public List<BusinessProcessKpiTarget> KpiTargets { get; init; } = [];
}

/// What a business process makes; multiple events allowed per process.
public sealed class BusinessProcessEventType
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    /// <summary>
    /// EventType defaults to an empty string, not null.
    /// </summary>
    public string EventType { get; set; } = string.Empty;
    /// Appropriate event is a new case for this process; at least one per process is required.
    public bool IsCaseInitiator { get; set; }
    /// Property filters (ProcessEvent.Properties) narrowing the event type; "[]" = no filter.
    public string AttributeFiltersJson { get; set; } = "[]";
    public DateTime CreatedAt { get; set; }
}

/// Design target of a process — comparison basis for analysis metrics. Append-style, versioning doesn't transfer.
public sealed class BusinessProcessKpiTarget
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    /// Metric code per the catalog, e.g. "p95.throughput", "sojourn.median".
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// Target value (ms for latency metrics). Required, > 0; analysis = current/target.
    public double TargetValue { get; set; }
    /// Optional activity filter (DisplayName); null = whole case.
    public string? Activity { get; set; }
    /// Optional second activity for a per-pair sojourn target, e.g. "sojourn.median" for the pair
    /// (Activity, ToActivity). Null = whole-case metric. Served as the pair-specific target.
    public string? ToActivity { get; set; }
    /// Optional object type (LogObjectInfo.Type); null = the process's case type; unknown → value null.
    public string? ObjectType { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// Append-only audit log of changes to the "automatic refresh" flag of a business process.
/// One entry — one change; immutable. The latest element by ChangedAt — the current change.
public sealed class BusinessProcessObservabilityLog
{
    /// <summary>
    /// All fields are init-only, matching the immutable, append-only log described above.
    /// </summary>
    public Guid Id { get; init; }
    public Guid BusinessProcessId { get; init; }
    /// <summary>
    /// ActorUserId is a non-nullable Guid, so entries from Scheduler or Migration sources still
    /// carry a value here.
    /// </summary>
    public Guid ActorUserId { get; init; }

    /// Mode before the change; one of ObservabilityMode (Reactive/Active).
    public string FromMode { get; init; } = string.Empty;
    /// Mode as of the change; one of ObservabilityMode (Reactive/Active).
    public string ToMode { get; init; } = string.Empty;

    /// Source of the change (transparency requirement): ObservabilityChangeSource.User / Agent / Scheduler / Migration.
    public string Source { get; init; } = string.Empty;

    /// UTC moment when the mode is to return to Reactive automatically; null — manual return only.
    public DateTime? AutoResumeAt { get; init; }
    public string? Reason { get; init; }
    public DateTime ChangedAt { get; init; }
}

/// Source of a change to the automatic refresh flag (BusinessProcessObservabilityLog.Source).
/// Keep in sync with the CHECK constraint ck_bpomlog_source in the bp_observability_log table schema.
public static class ObservabilityChangeSource
{
    /// <summary>
    /// Values are case-sensitive. All uses ordinal comparison, so "user" is not a member while
    /// "User" is.
    /// </summary>
    public const string User = "User";
    public const string Agent = "Agent";
    public const string Scheduler = "Scheduler";
    public const string Migration = "Migration";

    /// Allowed change sources per the CHECK constraint ck_bpomlog_source.
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { User, Agent, Scheduler, Migration };
}
