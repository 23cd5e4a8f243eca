/*
 * Stores recommendation lists as a JSON array string and reads them back, dropping blank entries
 * both ways. Parse accepts a JSON string array or, failing that, any other non-blank text as one
 * item; FormatForPrompt joins the parsed items with "; ".
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WelveLia.AI.Services.Intelligence;

public static class InsightRecommendations
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text unescaped in the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string? Serialize(IReadOnlyList<string> items)
    {
        var trimmed = items
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();

        // Empty or all-blank input yields null rather than "[]".
        if (trimmed.Length == 0)
        {
            return null;
        }

        return JsonSerializer.Serialize(trimmed, JsonOptions);
    }

    public static IReadOnlyList<string> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        var trimmed = raw.TrimStart();
        if (trimmed.StartsWith('['))
        {
            try
            {
                var list = JsonSerializer.Deserialize<string[]>(raw);
                if (list is not null)
                {
                    return list.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
                }
            }
            catch (JsonException)
            {
                // Fall through to single-string fallback below.
            }
        }

        // Text that is not an array, or invalid JSON such as "[draft", becomes a single item.
        return [raw];
    }

    public static string? FormatForPrompt(string? raw)
    {
        var items = Parse(raw);
        return items.Count == 0 ? null : string.Join("; ", items);
    }
}
