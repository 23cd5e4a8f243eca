using System.Collections.Generic;
using System.Text.Json;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Free-form entity attributes held as JSON values. Reading back is type-loose:
/// each getter returns null when the key is missing or the value has another kind.
/// </summary>
public sealed record EntityContext(IReadOnlyDictionary<string, JsonElement> Values)
{
    /// <summary>
    /// JSON null and non-string kinds give null.
    /// </summary>
    public string? GetString(string key) =>
        Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// An unparseable string gives null instead of throwing.
    /// </summary>
    public System.Guid? GetGuid(string key) =>
        Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String
        && System.Guid.TryParse(e.GetString(), out var g) ? g : null;

    /// <summary>
    /// Quoted numbers give null; only JSON number kinds are read.
    /// </summary>
    public double? GetNumber(string key) =>
        Values.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number
            ? e.GetDouble()
            : null;
}
