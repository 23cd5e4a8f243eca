/*
 * Shapes the clustering model's structured JSON reply: a wrapper holding one root node, and a
 * recursive node type whose Children list nests further nodes of the same type, keyed by the
 * snake_case names the schema requires.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Ответ от LLM для кластеризации процессов
/// </summary>
public class ClusteringLlmResponse
{
    /// <summary>
    /// Every property starts non-null, so a key absent from the JSON leaves an empty value rather
    /// than null.
    /// </summary>
    [JsonPropertyName("root_node")]
    public ClusterNodeLlm RootNode { get; set; } = new();
}

/// <summary>
/// Узел иерархии кластеров в ответе LLM
/// </summary>
public class ClusterNodeLlm
{
    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("process_map_ids")]
    public List<string> ProcessMapIds { get; set; } = new();

    [JsonPropertyName("children")]
    public List<ClusterNodeLlm> Children { get; set; } = new();
}
