using System.Text.Json.Serialization;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Response DTO for boundary event name generation
/// </summary>
public class EventNameResponse
{
    /// <summary>
    /// The generated event name
    /// </summary>
    [JsonPropertyName("event_name")]
    public string EventName { get; set; } = string.Empty;

    /// <summary>
    /// Explanation for why this name was chosen
    /// </summary>
    [JsonPropertyName("reasoning")]
    public string? Reasoning { get; set; }
}
