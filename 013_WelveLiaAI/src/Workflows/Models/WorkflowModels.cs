/*
 * Data contracts for a question-answering workflow over process maps, each property mapped to a
 * snake_case JSON name through JsonPropertyName. The types nest: a ValidationResult carries the
 * DataCollectionResult it judged, and that result carries the DataCollectionPlan that produced it.
 * Nested objects and required strings start non-null, so a payload that omits them still
 * deserializes into usable defaults. SessionId and MessageId appear on UserQuery, FinalResponse
 * and WorkflowState, so one pair of ids can identify a conversation turn from the incoming
 * question to the stored state and the reply.
 */
using System.Text.Json.Serialization;

namespace WelveLia.AI.Workflows.Models;

#region User Query

/// <summary>Пользовательский запрос</summary>
public sealed class UserQuery
{
    /// <summary>
    /// Nullable here, while DataCollectionPlan and WorkflowState keep MapId as a non-null string
    /// defaulting to empty, so code moving the value across must map null to empty.
    /// </summary>
    [JsonPropertyName("map_id")]
    public string? MapId { get; set; }

    [JsonPropertyName("question")]
    public string Question { get; set; } = string.Empty;

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; set; }

    /// <summary>
    /// When the JSON omits either id, the Guid stays at Guid.Empty instead of failing
    /// deserialization.
    /// </summary>
    [JsonPropertyName("message_id")]
    public Guid MessageId { get; set; }
}

#endregion

#region Data Collection

/// <summary>План сбора данных от DataCollectionPlannerAgent</summary>
public sealed class DataCollectionPlan
{
    [JsonPropertyName("needs_summary")]
    public bool NeedsSummary { get; set; }

    [JsonPropertyName("needs_filtering")]
    public bool NeedsFiltering { get; set; }

    /// <summary>
    /// The filter values are nullable and are null whenever the JSON leaves them out, independently
    /// of the NeedsFiltering flag.
    /// </summary>
    [JsonPropertyName("element_type_filter")]
    public string? ElementTypeFilter { get; set; }

    [JsonPropertyName("name_filter")]
    public string? NameFilter { get; set; }

    [JsonPropertyName("needs_specific_details")]
    public bool NeedsSpecificDetails { get; set; }

    /// <summary>
    /// Null, not an empty list, when the JSON has no specific_element_ids, so readers must check
    /// for null before iterating.
    /// </summary>
    [JsonPropertyName("specific_element_ids")]
    public List<string>? SpecificElementIds { get; set; }

    [JsonPropertyName("reasoning")]
    public string Reasoning { get; set; } = string.Empty;

    [JsonPropertyName("original_question")]
    public string OriginalQuestion { get; set; } = string.Empty;

    [JsonPropertyName("map_id")]
    public string MapId { get; set; } = string.Empty;
}

/// <summary>Результат сбора данных</summary>
public sealed class DataCollectionResult
{
    /// <summary>
    /// Each collected section is kept as already-formatted text and is null when that section was
    /// not gathered.
    /// </summary>
    [JsonPropertyName("map_summary")]
    public string? MapSummary { get; set; }

    [JsonPropertyName("filtered_elements")]
    public string? FilteredElements { get; set; }

    [JsonPropertyName("element_details")]
    public string? ElementDetails { get; set; }

    [JsonPropertyName("connectors")]
    public string? Connectors { get; set; }

    [JsonPropertyName("collected_data_summary")]
    public string CollectedDataSummary { get; set; } = string.Empty;

    [JsonPropertyName("original_question")]
    public string OriginalQuestion { get; set; } = string.Empty;

    /// <summary>
    /// Initialised with new(), so a payload without "plan" still yields a plan with every flag
    /// false and empty strings.
    /// </summary>
    [JsonPropertyName("plan")]
    public DataCollectionPlan Plan { get; set; } = new();
}

#endregion

#region Validation

/// <summary>Результат проверки достаточности данных</summary>
public sealed class ValidationResult
{
    [JsonPropertyName("is_sufficient")]
    public bool IsSufficient { get; set; }

    [JsonPropertyName("missing_information")]
    public List<string>? MissingInformation { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = string.Empty;

    [JsonPropertyName("suggested_next_steps")]
    public List<string>? SuggestedNextSteps { get; set; }

    /// <summary>
    /// Defaults to an empty DataCollectionResult, so CollectedData.Plan is reachable without null
    /// checks after deserializing a payload that omits it.
    /// </summary>
    [JsonPropertyName("collected_data")]
    public DataCollectionResult CollectedData { get; set; } = new();

    [JsonPropertyName("retry_count")]
    public int RetryCount { get; set; }

    [JsonPropertyName("max_retries_reached")]
    public bool MaxRetriesReached { get; set; }
}

#endregion

#region Final Response

/// <summary>Финальный структурированный ответ</summary>
public sealed class FinalResponse
{
    [JsonPropertyName("answer")]
    public string Answer { get; set; } = string.Empty;

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; set; }

    [JsonPropertyName("message_id")]
    public Guid MessageId { get; set; }

    [JsonPropertyName("reasoning_steps")]
    public List<string>? ReasoningSteps { get; set; }
}

#endregion

#region Workflow State

/// <summary>Состояние workflow для сохранения между вызовами (AgentState)</summary>
public sealed class WorkflowState
{
    /// <summary>
    /// A const is not an instance property, so System.Text.Json does not write this scope name into
    /// the serialized state.
    /// </summary>
    public const string StateScope = "ProcessMapWorkflow";

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; set; }

    [JsonPropertyName("message_id")]
    public Guid MessageId { get; set; }

    [JsonPropertyName("original_question")]
    public string OriginalQuestion { get; set; } = string.Empty;

    [JsonPropertyName("retry_count")]
    public int RetryCount { get; set; }

    /// <summary>
    /// Stays 3 unless the JSON supplies max_retries.
    /// </summary>
    [JsonPropertyName("max_retries")]
    public int MaxRetries { get; set; } = 3;

    [JsonPropertyName("map_id")]
    public string MapId { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list so entries can be appended to a freshly created state without a null
    /// check.
    /// </summary>
    [JsonPropertyName("collected_data_history")]
    public List<string> CollectedDataHistory { get; set; } = new();
}

#endregion
