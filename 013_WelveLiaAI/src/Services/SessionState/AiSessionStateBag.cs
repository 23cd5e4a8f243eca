/*
 * Keeps AI session state as a map from key to a raw JSON element. Load parses a stored JSON
 * object, and Get and Set convert values by key using web-style camel-case options. ToJson writes
 * the map back, so Load and ToJson round-trip.
 */
using System.Text.Json;
using WelveLia.AI.Models.Interaction;

namespace WelveLia.AI.Services.SessionState;

public sealed class AiSessionStateBag
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, JsonElement> _values;

    private AiSessionStateBag(Dictionary<string, JsonElement> values)
    {
        _values = values;
    }

    public static AiSessionStateBag Load(string? json)
    {
        // Blank input starts an empty bag. The JSON literal null throws here, and JSON that is not
        // an object fails inside the deserializer.
        var values = string.IsNullOrWhiteSpace(json)
            ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json, JsonOptions)
              ?? throw new JsonException("AI session state must be a JSON object.");

        return new AiSessionStateBag(values);
    }

    public T? Get<T>(string key) where T : class =>
        _values.TryGetValue(key, out var value) ? value.Deserialize<T>(JsonOptions) : null;

    public string? GetRawJson(string key) =>
        _values.TryGetValue(key, out var value) ? value.GetRawText() : null;

    public void Set<T>(string key, T value) =>
        _values[key] = JsonSerializer.SerializeToElement(value, JsonOptions);

    public void Remove(string key) => _values.Remove(key);

    /// <summary>
    /// An empty bag serializes to null, which Load turns back into an empty bag.
    /// </summary>
    public string? ToJson() => _values.Count == 0 ? null : JsonSerializer.Serialize(_values, JsonOptions);
}
