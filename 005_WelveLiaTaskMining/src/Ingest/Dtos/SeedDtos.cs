/*
 * Plain classes that Newtonsoft.Json fills from the engine's output, mapped by JsonProperty names.
 * Operations, episode processes and themes each carry a LocalId. The other records point back to
 * these through operation_local_id, episode_process_local_id, theme_local_id and
 * process_local_ids. Nothing in these classes checks that such links resolve. Trace ids are
 * strings throughout. Fields typed as JToken keep nested JSON unparsed, so the reader must check
 * the token's shape itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelveLia.TaskMining.Ingest.Dtos;

// DTO для чтения выхода движка WelveLia.TaskMining: имя поля в JSON — это
// snake_case-вариант имени свойства.

public class OperationDto
{
    /// <summary>
    /// This is the value that TraceOperationDto.OperationLocalId and
    /// OperationDayDto.OperationLocalId refer to.
    /// </summary>
    [JsonProperty("local_id")]
    public int LocalId { get; set; }

    [JsonProperty("support")]
    public int Support { get; set; }

    [JsonProperty("support_ratio")]
    public double SupportRatio { get; set; }

    [JsonProperty("length")]
    public int Length { get; set; }

    [JsonProperty("department")]
    public string? Department { get; set; }

    [JsonProperty("llm_name")]
    public string? LlmName { get; set; }

    [JsonProperty("llm_summary")]
    public string? LlmSummary { get; set; }

    /// <summary>
    /// Defaults to 1 when the key is absent. A missing field therefore reads as a single variant,
    /// not zero.
    /// </summary>
    [JsonProperty("variants")]
    public int Variants { get; set; } = 1;

    [JsonProperty("sequence")]
    public string[] Sequence { get; set; } = [];

    /// <summary>
    /// Held as a raw JToken, so any JSON shape, including null, is accepted without validation.
    /// </summary>
    [JsonProperty("variant_sequences")]
    public JToken? VariantSequences { get; set; }

    [JsonProperty("repetition_max")]
    public int RepetitionMax { get; set; }

    [JsonProperty("repetition_total")]
    public int RepetitionTotal { get; set; }

    [JsonProperty("avg_duration_s")]
    public double AvgDurationS { get; set; }

    [JsonProperty("total_duration_s")]
    public double TotalDurationS { get; set; }

    [JsonProperty("occurrence_count")]
    public int OccurrenceCount { get; set; }

    [JsonProperty("automation_potential")]
    public int AutomationPotential { get; set; }

    /// <summary>
    /// Strings, so they compare directly with TraceId in the occurrence and time records rather
    /// than with FixtureTraceDto's integer ids.
    /// </summary>
    [JsonProperty("trace_ids")]
    public string[] TraceIds { get; set; } = [];
}

public class EpisodeProcessDto
{
    [JsonProperty("local_id")]
    public int LocalId { get; set; }

    [JsonProperty("llm_name")]
    public string? LlmName { get; set; }

    [JsonProperty("support")]
    public int Support { get; set; }

    [JsonProperty("distinct_days")]
    public int DistinctDays { get; set; }

    [JsonProperty("coherence")]
    public double Coherence { get; set; }

    [JsonProperty("avg_len")]
    public double AvgLen { get; set; }

    [JsonProperty("core_size")]
    public int CoreSize { get; set; }

    [JsonProperty("object_type")]
    public string? ObjectType { get; set; }

    [JsonProperty("automation_potential")]
    public int AutomationPotential { get; set; }

    [JsonProperty("examples")]
    public JToken? Examples { get; set; }

    [JsonProperty("variant_sequences")]
    public JToken? VariantSequences { get; set; }

    /// <summary>
    /// Nullable, so an absent or null key leaves the process without a theme instead of pointing at
    /// theme 0.
    /// </summary>
    [JsonProperty("theme_local_id")]
    public int? ThemeLocalId { get; set; }

    [JsonProperty("flow")]
    public string[] Flow { get; set; } = [];
}

/// <summary>
/// Links to processes from this side through ProcessLocalIds, while each process links back through
/// ThemeLocalId. The two directions are separate fields, and neither is derived from the other
/// here.
/// </summary>
public class ProcessThemeDto
{
    [JsonProperty("local_id")]
    public int LocalId { get; set; }

    [JsonProperty("llm_name")]
    public string? LlmName { get; set; }

    [JsonProperty("support")]
    public int Support { get; set; }

    [JsonProperty("distinct_days")]
    public int DistinctDays { get; set; }

    [JsonProperty("coherence")]
    public double Coherence { get; set; }

    [JsonProperty("object_type")]
    public string? ObjectType { get; set; }

    [JsonProperty("total_duration_s")]
    public double TotalDurationS { get; set; }

    [JsonProperty("automation_potential")]
    public int AutomationPotential { get; set; }

    [JsonProperty("process_local_ids")]
    public int[] ProcessLocalIds { get; set; } = [];

    [JsonProperty("top_operations")]
    public string[] TopOperations { get; set; } = [];
}

/// <summary>
/// Ties a theme to a time span inside one trace, keyed by ThemeLocalId and the string TraceId.
/// </summary>
public class ThemeOccurrenceDto
{
    [JsonProperty("theme_local_id")]
    public int ThemeLocalId { get; set; }

    [JsonProperty("trace_id")]
    public string TraceId { get; set; } = string.Empty;

    [JsonProperty("start_epoch")]
    public double StartEpoch { get; set; }

    [JsonProperty("end_epoch")]
    public double EndEpoch { get; set; }
}

/// <summary>
/// The two seconds fields are non-nullable and read as 0 when absent. The epoch fields are
/// nullable, so a missing bound stays null and can be told apart from a real zero.
/// </summary>
public class TraceTimeDto
{
    [JsonProperty("trace_id")]
    public string TraceId { get; set; } = string.Empty;

    [JsonProperty("routine_seconds")]
    public double RoutineSeconds { get; set; }

    [JsonProperty("active_seconds")]
    public double ActiveSeconds { get; set; }

    [JsonProperty("trace_date")]
    public string? TraceDate { get; set; }

    [JsonProperty("first_epoch")]
    public double? FirstEpoch { get; set; }

    [JsonProperty("last_epoch")]
    public double? LastEpoch { get; set; }
}

public class TraceOperationDto
{
    [JsonProperty("trace_id")]
    public string TraceId { get; set; } = string.Empty;

    /// <summary>
    /// Together with TraceId, this places an operation occurrence in its order within a trace.
    /// </summary>
    [JsonProperty("occurrence_index")]
    public int OccurrenceIndex { get; set; }

    [JsonProperty("operation_local_id")]
    public int OperationLocalId { get; set; }

    [JsonProperty("start_epoch")]
    public double StartEpoch { get; set; }

    [JsonProperty("end_epoch")]
    public double EndEpoch { get; set; }

    /// <summary>
    /// Read as given, not computed from StartEpoch and EndEpoch, so the two can differ if the
    /// source disagrees.
    /// </summary>
    [JsonProperty("duration_s")]
    public double DurationS { get; set; }

    [JsonProperty("app")]
    public string? App { get; set; }

    [JsonProperty("target")]
    public string? Target { get; set; }
}

public class EpisodeOccurrenceDto
{
    [JsonProperty("trace_id")]
    public string TraceId { get; set; } = string.Empty;

    [JsonProperty("episode_process_local_id")]
    public int EpisodeProcessLocalId { get; set; }

    [JsonProperty("start_epoch")]
    public double StartEpoch { get; set; }

    [JsonProperty("end_epoch")]
    public double EndEpoch { get; set; }
}

/// <summary>
/// Has no date or trace field of its own. It carries only the operation key and its aggregate
/// counts.
/// </summary>
public class OperationDayDto
{
    [JsonProperty("operation_local_id")]
    public int OperationLocalId { get; set; }

    [JsonProperty("support")]
    public int Support { get; set; }

    [JsonProperty("total_duration_s")]
    public double TotalDurationS { get; set; }

    [JsonProperty("repetition_total")]
    public int RepetitionTotal { get; set; }

    [JsonProperty("occurrence_count")]
    public int OccurrenceCount { get; set; }
}

public class ClusterDayDto
{
    /// <summary>
    /// Unlike the rest of this file, the JSON names here differ from the property names.
    /// "cluster_id" fills LocalId and "support" fills Size, so renaming either property changes
    /// nothing in the JSON mapping.
    /// </summary>
    [JsonProperty("cluster_id")]
    public int LocalId { get; set; }

    [JsonProperty("support")]
    public int Size { get; set; }
}
