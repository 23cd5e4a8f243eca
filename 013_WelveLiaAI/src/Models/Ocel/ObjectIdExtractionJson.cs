using System.Text.Json;

namespace WelveLia.AI.Models.Ocel;

/// <summary>
/// Builds and inspects the per-ObjectType <c>IdExtractionJson</c> column.
///
/// The column holds a UiPath Process Mining Integration <c>IDExtractionAPI</c> ETL job fragment:
/// <code>{"rules":[{"attribute":"&lt;staging column&gt;","type":"&lt;ObjectType&gt;"}]}</code>
/// </summary>
public static class ObjectIdExtractionJson
{
    /// <summary>
    /// Web defaults give camelCase names, but the anonymous type is already lowercase, so Build
    /// emits exactly rules, attribute and type.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The canonical fragment we generate for the inferred identifier column.</summary>
    public static string Build(string idAttribute, string typeName) =>
        JsonSerializer.Serialize(new { rules = new[] { new { attribute = idAttribute, type = typeName } } }, JsonOptions);

    /// <summary>
    /// True when the fragment already maps <paramref name="attribute"/>. A surfaced type that does
    /// not map its own id column has no way to recover its own event-to-object links.
    /// </summary>
    public static bool ContainsAttribute(string idExtractionJson, string attribute)
    {
        try
        {
            using var document = JsonDocument.Parse(idExtractionJson);
            // An empty object, such as the "{}" default, has no rules, so it maps no attribute.
            if (!document.RootElement.TryGetProperty("rules", out var rules)) return false;
            foreach (var rule in rules.EnumerateArray())
            {
                // The match is ordinal, so names that differ only in case do not match.
                if (rule.TryGetProperty("attribute", out var value)
                    && string.Equals(value.GetString(), attribute, StringComparison.Ordinal))
                    return true;
            }
        }
        catch (JsonException)
        {
            // Unparseable text counts as not mapping the attribute instead of throwing.
            return false;
        }

        return false;
    }
}
