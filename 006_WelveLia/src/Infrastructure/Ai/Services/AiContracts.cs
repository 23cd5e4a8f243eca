/*
 * Data shapes for step analysis. StepsAnalysisResponse and StepItem map a JSON payload with
 * snake_case keys onto typed lists, while StepCandidate pairs a fragment id with its text, a
 * confidence score and a detection method.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Infrastructure.Ai.Services;

public class StepCandidate
{
    public Guid FragmentId { get; set; }
    public string Content { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public string DetectionMethod { get; set; } = string.Empty;
}

public class StepsAnalysisResponse
{
    [JsonPropertyName("steps")]
    public List<StepItem> Steps { get; set; } = new();
}

public class StepItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Stays "task" when the JSON has no task_type key.
    /// </summary>
    [JsonPropertyName("task_type")]
    public string TaskType { get; set; } = "task";

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("fragment_ids")]
    public List<string> FragmentIds { get; set; } = new();
}
