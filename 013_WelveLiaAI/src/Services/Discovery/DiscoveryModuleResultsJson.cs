namespace WelveLia.AI.Services.Discovery;

using WelveLia.AI.Models.Discovery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Canonical serializer for <c>DiscoveryRun.ModuleResultsJson</c>.
/// The convention is a JSON array of <see cref="DiscoveryModuleResult"/>,
/// ordered by <see cref="DiscoveryModuleResult.StartedAtUtc"/>, with camelCase
/// keys. Consumers reconstruct typed results via <see cref="Parse"/>.
/// </summary>
public static class DiscoveryModuleResultsJson
{
    /// <summary>
    /// The same options serve writing and reading. Case-insensitive names also accept keys written
    /// in other casing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Status enums serialize as camelCase strings ("completed").
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// OrderBy is stable, so results with equal StartedAtUtc keep their input order.
    /// </summary>
    public static string Serialize(IEnumerable<DiscoveryModuleResult> results)
        => JsonSerializer.Serialize(results.OrderBy(r => r.StartedAtUtc).ToList(), Options);

    public static JsonDocument ToDocument(IEnumerable<DiscoveryModuleResult> results)
        => JsonDocument.Parse(Serialize(results));

    /// <summary>
    /// A null document or a non-array root yields an empty map instead of throwing. Duplicate
    /// ModuleName entries make ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, DiscoveryModuleResult> Parse(JsonDocument? document)
    {
        if (document is null || document.RootElement.ValueKind != JsonValueKind.Array)
            return new Dictionary<string, DiscoveryModuleResult>();

        var list = JsonSerializer.Deserialize<List<DiscoveryModuleResult>>(document.RootElement, Options)
                   ?? [];
        return list.ToDictionary(r => r.ModuleName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Serializes a module summary object to a JsonElement, or returns null
    /// when the object cannot be serialized.
    /// </summary>
    public static JsonElement? SummaryElement(object? summary)
    {
        if (summary is null) return null;
        // Summaries the serializer rejects yield null so the caller keeps going. Exceptions of
        // other types still propagate.
        try { return JsonSerializer.SerializeToElement(summary, Options); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
