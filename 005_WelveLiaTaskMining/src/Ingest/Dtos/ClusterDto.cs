/*
 * Shapes cluster rows and their grouped event texts as BundleReader reads them from clusters.json
 * and cluster_events.json and as EngineBundleMapper builds them, with Newtonsoft attributes
 * binding snake_case keys.
 */
using Newtonsoft.Json;

namespace WelveLia.TaskMining.Ingest.Dtos;

/// Cluster-строка. Ключи snake_case.
public class ClusterDto
{
    /// <summary>
    /// The key that ClusterEventGroupDto.ClusterLocalId refers back to.
    /// </summary>
    [JsonProperty("local_id")] public int LocalId { get; set; }
    [JsonProperty("size")] public int Size { get; set; }
    [JsonProperty("unique_size")] public int UniqueSize { get; set; }
    /// <summary>
    /// Starts as an empty array, so a key absent from the JSON leaves no null.
    /// </summary>
    [JsonProperty("sample_event_texts")] public string[] SampleEventTexts { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Nullable; the mapper copies the engine row's name as is.
    /// </summary>
    [JsonProperty("llm_name")] public string? LlmName { get; set; }
    [JsonProperty("is_mute")] public bool IsMute { get; set; }
}

/// cluster_events.json: тексты событий кластера со счётчиками.
public class ClusterEventGroupDto
{
    [JsonProperty("cluster_local_id")] public int ClusterLocalId { get; set; }
    [JsonProperty("texts")] public List<ClusterEventTextDto> Texts { get; set; } = new();
}

public class ClusterEventTextDto
{
    /// <summary>
    /// Paired with Count, taken from Item1 and Item2 of the engine's text tuples.
    /// </summary>
    [JsonProperty("text")] public string Text { get; set; } = string.Empty;
    [JsonProperty("count")] public int Count { get; set; }
}
