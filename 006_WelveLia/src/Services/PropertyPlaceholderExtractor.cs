using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelveLia.Services;

/// <summary>
/// Walks a TipTap ProseMirror JSON document and extracts every distinct
/// <see cref="WelveLia.Domain.Entities.Core.Properties.PropertyTemplate"/> id referenced
/// by either of the two placeholder primitives:
///
/// <list type="bullet">
///   <item><description><c>propertyPlaceholder</c> atom — <c>attrs.field</c> shaped like
///         <c>"property.{id}"</c></description></item>
///   <item><description><c>stepsTable</c> node — each column inside <c>attrs.columns</c>
///         (a JSON-encoded array) carries a <c>key</c>; only keys shaped like
///         <c>"property.{id}"</c> are collected.</description></item>
/// </list>
///
/// Both kinds are found in a single JSON walk. Only a small whitelist of node types plus the
/// <c>type</c> / <c>attrs</c> / <c>content</c> envelope is inspected.
///
/// <para>
/// Invalid JSON or non-conforming shapes are silently skipped.
/// </para>
/// </summary>
public static partial class PropertyPlaceholderExtractor
{
    /// <summary>
    /// Anchored and digits only: "property.12" gives 12, while "property.12a" or "x.property.12"
    /// are skipped.
    /// </summary>
    [GeneratedRegex("^property\\.(\\d+)$")]
    private static partial Regex PropertyFieldRegex();

    /// <summary>
    /// Walks <paramref name="contentJson"/> and returns a distinct set of
    /// <see cref="WelveLia.Domain.Entities.Core.Properties.PropertyTemplate.Id"/> values
    /// referenced by any placeholder atom or table column inside the document. Safe
    /// on null / empty / non-JSON input — returns an empty list.
    /// </summary>
    public static IReadOnlyList<int> ExtractPropertyTemplateIds(string? contentJson)
    {
        if (string.IsNullOrWhiteSpace(contentJson))
            return [];

        JsonDocument doc;
        try
        {
            // Parse throws JsonException past the default depth limit of 64, so very deep
            // documents also give an empty list.
            doc = JsonDocument.Parse(contentJson);
        }
        catch (JsonException)
        {
            return [];
        }

        // The set holds plain ints, so the list built inside stays valid after the document is
        // disposed.
        using (doc)
        {
            // Duplicates collapse here. The result order follows set enumeration, not document
            // order.
            var ids = new HashSet<int>();
            Collect(doc.RootElement, ids);
            return ids.ToList();
        }
    }

    private static void Collect(JsonElement node, HashSet<int> ids)
    {
        // Scalars are ignored. Only objects and arrays can hold placeholders.
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                TryCollectPlaceholder(node, ids);
                TryCollectStepsTableColumns(node, ids);
                // Only "content" is walked, so nodes nested under attrs or other keys are never
                // found.
                if (node.TryGetProperty("content", out var content))
                    Collect(content, ids);
                break;

            case JsonValueKind.Array:
                foreach (var child in node.EnumerateArray())
                    Collect(child, ids);
                break;
        }
    }

    private static void TryCollectPlaceholder(JsonElement node, HashSet<int> ids)
    {
        if (!node.TryGetProperty("type", out var type) ||
            type.ValueKind != JsonValueKind.String ||
            type.GetString() != "propertyPlaceholder")
            return;

        if (!node.TryGetProperty("attrs", out var attrs) ||
            attrs.ValueKind != JsonValueKind.Object ||
            !attrs.TryGetProperty("field", out var field) ||
            field.ValueKind != JsonValueKind.String)
            return;

        TryAddPropertyId(field.GetString(), ids);
    }

    private static void TryCollectStepsTableColumns(JsonElement node, HashSet<int> ids)
    {
        if (!node.TryGetProperty("type", out var type) ||
            type.ValueKind != JsonValueKind.String ||
            type.GetString() != "stepsTable")
            return;

        if (!node.TryGetProperty("attrs", out var attrs) ||
            attrs.ValueKind != JsonValueKind.Object ||
            !attrs.TryGetProperty("columns", out var rawColumns) ||
            rawColumns.ValueKind != JsonValueKind.String)
            return;

        // Inner DSL: JSON-encoded array of column objects. Only keys with the
        // "property.{id}" shape are collected; any other key is skipped.
        JsonDocument dsl;
        try
        {
            // The column list is a string holding JSON, so it is parsed as a second document. An
            // empty string fails parsing and is skipped.
            dsl = JsonDocument.Parse(rawColumns.GetString() ?? string.Empty);
        }
        catch (JsonException)
        {
            // Only this table's columns are dropped. The rest of the walk continues.
            return;
        }

        using (dsl)
        {
            if (dsl.RootElement.ValueKind != JsonValueKind.Array)
                return;

            foreach (var col in dsl.RootElement.EnumerateArray())
            {
                if (col.ValueKind != JsonValueKind.Object)
                    continue;
                if (!col.TryGetProperty("key", out var key) ||
                    key.ValueKind != JsonValueKind.String)
                    continue;
                TryAddPropertyId(key.GetString(), ids);
            }
        }
    }

    private static void TryAddPropertyId(string? field, HashSet<int> ids)
    {
        var match = PropertyFieldRegex().Match(field ?? string.Empty);
        // Digit runs too large for int fail TryParse and are skipped rather than throwing.
        if (match.Success && int.TryParse(match.Groups[1].Value, out var id))
            ids.Add(id);
    }
}
