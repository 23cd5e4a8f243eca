using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.TaskMining.Models;

/// <summary>
/// Per-recorder daily routine/active time for one trace/day.
/// </summary>
public class TraceTimeRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public string TraceId { get; set; } = string.Empty;
    /// <summary>
    /// This is nullable, so a row can hold time for a trace with no recorder attached. Grouping by
    /// recorder must handle the null key.
    /// </summary>
    public int? RecorderId { get; set; }
    public string? Department { get; set; }
    /// <summary>
    /// In PostgreSQL, "float" without a precision is double precision, so the column keeps the full
    /// range of the double property.
    /// </summary>
    [Column(TypeName = "float")] public double RoutineSeconds { get; set; }
    [Column(TypeName = "float")] public double ActiveSeconds { get; set; }
    /// <summary>
    /// Day the row belongs to.
    /// </summary>
    public DateOnly? TraceDate { get; set; }
    /// <summary>
    /// Local event span of this trace's own events on <see cref="TraceDate"/>.
    /// </summary>
    public DateTime? FirstEventTs { get; set; }
    /// <summary>
    /// This closes the span opened by FirstEventTs. Both are nullable, and this type does not
    /// require them to be set together.
    /// </summary>
    public DateTime? LastEventTs { get; set; }
}

/// <summary>
/// One enriched operation occurrence: the event times inside one occurrence plus its duration.
/// </summary>
public class TraceOperationRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public string TraceId { get; set; } = string.Empty;
    public int OperationId { get; set; }
    public int OccurrenceIndex { get; set; }
    public DateTime StartTs { get; set; }
    public DateTime EndTs { get; set; }
    public double DurationS { get; set; }
    public string? App { get; set; }
    public string? Target { get; set; }
}

public class TaskMiningRun
{
    public int Id { get; set; }
    public string Period { get; set; } = string.Empty;
    /// <summary>
    /// Without a value converter, EF Core stores the enum as its underlying integer. Reordering or
    /// renumbering RunStatus members therefore changes the meaning of rows already stored.
    /// </summary>
    public RunStatus Status { get; set; }
    /// <summary>
    /// Origin of the run's parameter set.
    /// </summary>
    public RunOrigin Origin { get; set; }
    public string? ErrorText { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string? BundleVersion { get; set; }
    public string? QualityMetricsJson { get; set; }
    public string? EffectiveParamsJson { get; set; }
    public string? DefaultParamsJson { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class TaskMiningRunStage
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int Sequence { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A stage row added without setting Status is stored as "running". The column is a plain
    /// string, so nothing here limits it to a fixed set of values.
    /// </summary>
    public string Status { get; set; } = "running";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
}

/// <summary>
/// Curated name of a cluster within a run epoch.
/// </summary>
public class ClusterNameCuration
{
    public int Id { get; set; }
    public int EpochRunId { get; set; }
    /// <summary>
    /// This is nullable, so a curated name can stay stored without pointing at any cluster.
    /// </summary>
    public int? ClusterLocalId { get; set; }
    public bool IsOrphaned { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

public class ClusterRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int LocalId { get; set; }
    public int Size { get; set; }
    public int UniqueSize { get; set; }
    public string? LlmName { get; set; }
    /// <summary>
    /// "Mute" state — hides/exempts this cluster from the task-mining overview.
    /// </summary>
    public bool IsMute { get; set; }
    /// <summary>
    /// Sample event texts of the cluster. Empty array = not computed.
    /// </summary>
    public string[] SampleEventTexts { get; set; } = Array.Empty<string>();
}

public class EpisodeProcessRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int LocalId { get; set; }
    /// <summary>
    /// The Npgsql provider maps string[] to a PostgreSQL text[] column. The empty-array default
    /// keeps new rows from writing null, and an empty flow is still a valid value.
    /// </summary>
    public string[] Flow { get; set; } = Array.Empty<string>();
    public string? LlmName { get; set; }
    public int Support { get; set; }
    public int DistinctDays { get; set; }
    public double Coherence { get; set; }
    public double AvgLen { get; set; }
    public int CoreSize { get; set; }
    public string? ObjectType { get; set; }
    public int AutomationPotential { get; set; }
    public string? ExamplesJson { get; set; }
    public string? VariantSequencesJson { get; set; }
    /// <summary>Local id of the process theme the episode belongs to; null when it has none.</summary>
    public int? ThemeLocalId { get; set; }
}

/// <summary>
/// One occurrence of an episode variant.
/// </summary>
public class EpisodeProcessOccurrence
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int EpisodeProcessId { get; set; }
    public string TraceId { get; set; } = string.Empty;
    public DateTime StartTs { get; set; }
    public DateTime EndTs { get; set; }
}

public class ProcessThemeRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int LocalId { get; set; }
    public string[] TopOperations { get; set; } = Array.Empty<string>();
    public string? LlmName { get; set; }
    public int Support { get; set; }
    public int DistinctDays { get; set; }
    public double Coherence { get; set; }
    public string? ObjectType { get; set; }
    public double TotalDurationS { get; set; }
    public int AutomationPotential { get; set; }
}

/// <summary>
/// One occurrence of a process theme.
/// </summary>
public class ProcessThemeOccurrence
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int ProcessThemeId { get; set; }
    public string TraceId { get; set; } = string.Empty;
    public DateTime StartTs { get; set; }
    public DateTime EndTs { get; set; }
}

/// <summary>
/// A discovered operation: a recurring action sequence.
/// </summary>
public class OperationRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int LocalId { get; set; }
    public string[] Sequence { get; set; } = Array.Empty<string>();
    public string? Department { get; set; }
    public int Support { get; set; }
    public double SupportRatio { get; set; }
    public int Length { get; set; }
    /// <summary>
    /// A new operation counts as one variant until the count is set, so a record built without
    /// variant data reports 1, not 0.
    /// </summary>
    public int Variants { get; set; } = 1;
    public string? LlmName { get; set; }
    public string? LlmSummary { get; set; }
    public string? VariantSequencesJson { get; set; }
    public int RepetitionMax { get; set; }
    public int RepetitionTotal { get; set; }
    public double AvgDurationS { get; set; }
    public double TotalDurationS { get; set; }
    public int OccurrenceCount { get; set; }
    public int AutomationPotential { get; set; } // percent
}

/// <summary>
/// Link between an operation and a trace it occurs in.
/// </summary>
public class OperationTrace
{
    public int Id { get; set; }
    public int OperationId { get; set; }
    public string TraceId { get; set; } = string.Empty;
}

/// <summary>Known kinds of an optimization hypothesis.</summary>
public static class OptimizationHypothesisKinds
{
    public const string Automation = "automation";
    public const string Simplification = "simplification";
    public const string Standardization = "standardization";
    public const string Integration = "integration";
    public const string Workload = "workload";

    /// <summary>
    /// The match compares each constant by ordinal, case-sensitive equality, so "Automation" with a
    /// capital letter is not known. A null value matches no constant and yields false.
    /// </summary>
    public static bool IsKnown(string value) =>
        value is Automation or Simplification or Standardization or Integration or Workload;
}

/// <summary>Known states of an optimization hypothesis.</summary>
public static class OptimizationHypothesisStatuses
{
    public const string New = "new";
    public const string Reviewing = "reviewing";
    public const string InProgress = "inProgress";
    public const string Implemented = "implemented";
    public const string Rejected = "rejected";

    /// <summary>
    /// This uses the same ordinal, case-sensitive match, so the stored value must be exactly
    /// "inProgress". "inprogress" or "in_progress" returns false.
    /// </summary>
    public static bool IsKnown(string value) =>
        value is New or Reviewing or InProgress or Implemented or Rejected;
}

/// <summary>
/// One user-defined optimization hypothesis. The hypothesis body is stored as
/// <see cref="ProposalJson"/>; only the columns that drive the state machine are typed:
/// <see cref="Status"/>, <see cref="ImplementationDate"/>, <see cref="SavingsPercent"/> and
/// <see cref="PeriodFrom"/>/<see cref="PeriodTo"/>.
/// </summary>
public class OptimizationHypothesisRecord
{
    public Guid Id { get; set; }
    public int RunId { get; set; }
    public string ProposalJson { get; set; } = string.Empty;
    /// <summary>
    /// This literal repeats OptimizationHypothesisStatuses.New. If the constant changes and this
    /// does not, newly created records fail OptimizationHypothesisStatuses.IsKnown.
    /// </summary>
    public string Status { get; set; } = "new";
    public double? SavingsPercent { get; set; }
    public string? RejectionReason { get; set; }
    public DateOnly? ImplementationDate { get; set; }
    /// <summary>
    /// Nothing in this type orders PeriodFrom before PeriodTo or requires both to be set.
    /// </summary>
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class NamingPromptOverride
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}

public class ProcessingStartRecord
{
    public int Id { get; set; }
    public DateOnly StartDate { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// An application whose events are not processed.
/// </summary>
public class ExcludedApplication
{
    public int Id { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A trained task-mining model artifact with the versions it is bound to.
/// </summary>
public class TaskMiningModel
{
    public int Id { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Npgsql stores byte[] as bytea. The empty default means an unset artifact is written as zero
    /// bytes rather than null.
    /// </summary>
    public byte[] Artifact { get; set; } = Array.Empty<byte>();
    public int EmbedderDimension { get; set; }
    public string EmbedderModel { get; set; } = string.Empty;
    /// <summary>Clustering version bound to this model.</summary>
    public string ClusterVersion { get; set; } = string.Empty;
    public string PatternLibraryVersion { get; set; } = string.Empty;
    public int RunId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ApplyErrorCode { get; set; }
    public string? ApplyErrorReason { get; set; }
}

public class ClusterEventTextRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int ClusterLocalId { get; set; }
    public string Text { get; set; } = string.Empty;
    public int Count { get; set; }
}

/// <summary>
/// Per (run epoch, cluster) hash of the cluster's event texts, used to detect which clusters changed.
/// </summary>
public class ClusterHashCacheRecord
{
    public int Id { get; set; }
    public int RunId { get; set; }
    public int ClusterLocalId { get; set; }
    public string Hash { get; set; } = string.Empty;
}

/// <summary>
/// A day attributed to a run epoch.
/// </summary>
public class RunEpochDay
{
    public int Id { get; set; }
    public int EpochRunId { get; set; }
    public DateOnly Day { get; set; }
    public DateTime CreatedAt { get; set; }
}
