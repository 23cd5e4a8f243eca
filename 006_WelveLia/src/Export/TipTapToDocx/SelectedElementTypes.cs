/*
 * Collects the element names listed in a node attribute whose value is a JSON string holding an
 * array of objects. Any missing, non-string, blank or unparseable input gives an empty set.
 */
using System.Text.Json;

namespace WelveLia.Export.TipTapToDocx;

public static class SelectedElementTypes
{
    public static HashSet<string> ParseNames(
        IReadOnlyDictionary<string, JsonElement>? attrs,
        string attributeName = "iterableElements")
    {
        if (attrs == null)
            return new HashSet<string>();

        if (!attrs.TryGetValue(attributeName, out var value))
            return new HashSet<string>();

        // An attribute given as a real JSON array, not as text, is rejected here, because the
        // array sits inside a string and is parsed separately below.
        if (value.ValueKind != JsonValueKind.String)
            return new HashSet<string>();

        var raw = value.GetString();
        if (string.IsNullOrWhiteSpace(raw))
            return new HashSet<string>();

        try
        {
            var items = JsonSerializer.Deserialize<SelectedElementDto[]>(raw, TipTapJson.Options);
            if (items is null)
                return new HashSet<string>();

            // Names are matched case-sensitively, so "A" and "a" stay distinct, while exact
            // duplicates collapse to one entry.
            return items
                .Where(item => !string.IsNullOrEmpty(item.Name))
                .Select(item => item.Name!)
                .ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Malformed text is treated like an absent attribute.
            return new HashSet<string>();
        }
    }

    private sealed record SelectedElementDto(int Id, string? Name, string? DisplayName, string? Notation);
}
