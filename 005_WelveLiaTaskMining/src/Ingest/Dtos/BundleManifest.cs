using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelveLia.TaskMining.Ingest.Dtos;

/// manifest.json train-бандла. Ключи snake_case, как пишет сам движок.
public class BundleManifest
{
    /// <summary>
    /// Empty when the manifest lacks the key.
    /// </summary>
    [JsonProperty("bundle_version")] public string BundleVersion { get; set; } = string.Empty;
    /// <summary>
    /// Run settings and quality. Null when absent.
    /// </summary>
    [JsonProperty("run")] public JObject? Run { get; set; }
}

/// manifest.json из apply. Бюджеты/метаданные игнорируются намеренно:
/// контракт — счётчики files и len(rows) каждого файла.
public class ApplyManifest
{
    [JsonProperty("bundle_version")] public string BundleVersion { get; set; } = string.Empty;
    /// <summary>
    /// File key to expected row count. Keys must match the manifestKey names passed in
    /// BundleReader.ReadApplyDay.
    /// </summary>
    [JsonProperty("files")] public Dictionary<string, int> Files { get; set; } = new();
}
