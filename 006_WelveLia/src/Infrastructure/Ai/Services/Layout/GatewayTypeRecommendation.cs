using System.Text.Json.Serialization;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Response DTO for gateway type recommendation
/// </summary>
public class GatewayTypeRecommendation
{
    /// <summary>
    /// Recommended gateway type: Exclusive (one path), Parallel (all paths), or Inclusive (some paths)
    /// </summary>
    [JsonPropertyName("gateway_type")]
    public string GatewayType { get; set; } = string.Empty;

    /// <summary>
    /// Explanation for why this gateway type was chosen
    /// </summary>
    [JsonPropertyName("reasoning")]
    public string? Reasoning { get; set; }
}
