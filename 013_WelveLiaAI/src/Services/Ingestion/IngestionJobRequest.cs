using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// What to ingest and how — persisted on the job row so a worker can rebuild
/// the ingestion request from the queue alone.
/// </summary>
/// <param name="ReplaceExisting">
/// Whether the run should clear the existing data before ingesting.
/// </param>
/// <param name="LaunchDiscovery">
/// Whether the run should launch its own discovery once ingestion completes.
/// </param>
public sealed record IngestionJobRequest(
    string FileName,
    ColumnMapping Mapping,
    bool ReplaceExisting,
    bool LaunchDiscovery,
    string SourceSystemTag,
    string ProcessName,
    bool Inline = false)
{
    /// <summary>
    /// Names are written in camelCase but read case-insensitively. Null values are left out of the
    /// payload.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serialize and Parse share these options. Parse returns null for a blank or whitespace
    /// payload and throws JsonException on malformed JSON.
    /// </summary>
    public static string Serialize(IngestionJobRequest request) =>
        JsonSerializer.Serialize(request, Options);

    /// <returns><see langword="null"/> when the payload is missing.</returns>
    public static IngestionJobRequest? Parse(string? json) =>
        string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<IngestionJobRequest>(json, Options);
}
