using System.Text.Json;
using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Services.Discovery;

/// <summary>
/// Reads <see cref="DiscoveredModelQuality"/> back from the conformance module's persisted results blob.
/// Graph mode rebuilds PigMap from ResultsBlob and loses the in-memory pipeline context, so the blob is the
/// only source the quality survives in (written by ConformanceCheckingModule via JsonSerializer over the record).
/// </summary>
public static class ModelQualityReader
{
    /// <summary>
    /// Web defaults read the camelCase keys written by the summary step and match property names
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static DiscoveredModelQuality? Read(JsonDocument? results)
    {
        // A null document or any root other than an array yields null instead of throwing.
        if (results is not { RootElement.ValueKind: JsonValueKind.Array })
        {
            return null;
        }

        foreach (JsonElement module in results.RootElement.EnumerateArray())
        {
            // Entries without an object at summary.modelQuality are skipped. The first one found
            // is returned.
            if (module.ValueKind != JsonValueKind.Object
                || !module.TryGetProperty("summary", out JsonElement summary)
                || summary.ValueKind != JsonValueKind.Object
                || !summary.TryGetProperty("modelQuality", out JsonElement quality)
                || quality.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            try
            {
                return quality.Deserialize<DiscoveredModelQuality>(Options);
            }
            catch (JsonException)
            {
                // A malformed quality object ends the search with null. Later entries are not
                // tried.
                return null;
            }
        }

        return null;
    }
}
