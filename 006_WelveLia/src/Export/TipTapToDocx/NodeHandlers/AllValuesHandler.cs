/*
 * Turns an allValues block into Word paragraphs. It reads the selected element types and property
 * ids from the node attributes, gathers the map nodes and connectors of those types, and pools
 * every element's value list for each property. AllValuesAggregator turns the pooled values into
 * ordered entries with a value and a count. Each entry becomes a bulleted paragraph, optionally
 * preceded by a bold label. A missing map context, an empty type or property list, or no matching
 * element ends the handler with no output.
 */
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Handles the <c>allValues</c> custom block.
/// Enumerates every selected element type, collects all values of each configured property,
/// removes duplicates, and prints them as a bulleted list.
/// </summary>
public static class AllValuesHandler
{
    /// <summary>
    /// Processes an allValues node by aggregating property values across matching map elements.
    /// </summary>
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        if (context.MapContext == null)
            return;

        var selectedTypeNames = SelectedElementTypes.ParseNames(node.Attrs, "iterableElements");
        if (selectedTypeNames.Count == 0)
            return;

        var propertyKeys = ParsePropertyKeys(node.Attrs);
        if (propertyKeys.Count == 0)
            return;

        var nodes = context.MapContext.Nodes;
        // Connectors may be null; an empty array lets Concat run over the nodes alone.
        var connectors = context.MapContext.Connectors ?? Array.Empty<NodeForExport>();
        var matchingElements = nodes.Concat(connectors)
            .Where(element => selectedTypeNames.Contains(element.Type))
            .ToList();
        if (matchingElements.Count == 0)
            return;

        // A missing or non-boolean attribute falls back, so labels are shown and counts hidden by
        // default.
        var showPropertyName = ReadBoolAttr(node.Attrs, "showPropertyName", true);
        var showCount = ReadBoolAttr(node.Attrs, "showCount", false);
        var sortMode = AllValuesAggregator.ParseSortMode(ReadStringAttr(node.Attrs, "sort"));
        var culture = CultureInfo.CurrentUICulture;
        // Resolved once per block. It is null when the template defines no List Bullet style, and
        // the paragraphs then carry numbering only.
        var bulletStyleId = ListStyleResolver.ResolveBulletStyleId(context.MainPart);

        foreach (var propertyKey in propertyKeys)
        {
            // Elements without PropertyItems or without this key add nothing, so a key may draw
            // values from only some of the elements.
            var values = matchingElements.SelectMany(element =>
                element.PropertyItems != null && element.PropertyItems.TryGetValue(propertyKey, out var items)
                    ? items
                    : Array.Empty<string>());
            var entries = AllValuesAggregator.Aggregate(values, sortMode, culture);
            if (entries.Count == 0)
                continue;

            // The label is skipped when context.PropertyNames has no entry for the key, even when
            // showPropertyName is true.
            if (showPropertyName && context.PropertyNames.TryGetValue(propertyKey, out var propertyName))
                context.CurrentContainer.AppendChild(CreatePropertyNameParagraph(propertyName));

            // Each property gets its own unordered numbering instance, created only after entries
            // are known to exist.
            var numberingId = NumberingHelper.CreateNumbering(context, isOrdered: false);
            foreach (var entry in entries)
                context.CurrentContainer.AppendChild(
                    CreateValueParagraph(entry, showCount, numberingId, bulletStyleId));
        }
    }

    /// <summary>
    /// Creates a bold paragraph containing the property label.
    /// </summary>
    private static Paragraph CreatePropertyNameParagraph(string propertyName)
    {
        var run = new Run(new Text(propertyName) { Space = SpaceProcessingModeValues.Preserve });
        run.RunProperties = new RunProperties(new Bold());
        return new Paragraph(run);
    }

    /// <summary>
    /// Creates a bulleted paragraph for a single aggregated value.
    /// </summary>
    private static Paragraph CreateValueParagraph(
        AllValuesEntry entry,
        bool showCount,
        int numberingId,
        string? bulletStyleId)
    {
        var paragraphProperties = new ParagraphProperties
        {
            NumberingProperties = NumberingHelper.CreateNumberingProperties(numberingId)
        };
        if (bulletStyleId != null)
            paragraphProperties.ParagraphStyleId = new ParagraphStyleId { Val = bulletStyleId };

        // The count uses invariant formatting, so the value "Red" with a count of 3 becomes "Red
        // (3)".
        var text = showCount
            ? $"{entry.Value} ({entry.Count.ToString(CultureInfo.InvariantCulture)})"
            : entry.Value;
        var paragraph = new Paragraph { ParagraphProperties = paragraphProperties };
        paragraph.AppendChild(new Run(
            new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

        return paragraph;
    }

    /// <summary>
    /// Reads property keys from PMM property id list attribute.
    /// </summary>
    private static List<string> ParsePropertyKeys(IReadOnlyDictionary<string, JsonElement>? attrs)
    {
        // The attribute is expected to be a JSON string that holds an integer array.
        var propertyIdsJson = ReadStringAttr(attrs, "propertyIds");
        if (string.IsNullOrWhiteSpace(propertyIdsJson))
            return new List<string>();

        try
        {
            var backendIds = JsonSerializer.Deserialize<int[]>(propertyIdsJson);
            if (backendIds == null)
                return new List<string>();

            // For example, "[12,5,12]" yields "property.12" and "property.5", because Distinct
            // keeps the first-seen order.
            return backendIds
                .Distinct()
                .Select(id => $"property.{id.ToString(CultureInfo.InvariantCulture)}")
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON or non-integer array items end up here, and the empty list makes
            // Handle produce nothing.
            return new List<string>();
        }
    }

    /// <summary>
    /// Reads one string attribute by key.
    /// </summary>
    private static string ReadStringAttr(IReadOnlyDictionary<string, JsonElement>? attrs, string name)
    {
        if (attrs == null)
            return string.Empty;
        if (!attrs.TryGetValue(name, out var value))
            return string.Empty;
        // Numbers and other non-string kinds give an empty string instead of throwing.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Reads one boolean attribute by key with fallback.
    /// </summary>
    private static bool ReadBoolAttr(IReadOnlyDictionary<string, JsonElement>? attrs, string name, bool defaultValue)
    {
        if (attrs == null)
            return defaultValue;
        if (!attrs.TryGetValue(name, out var value))
            return defaultValue;
        // Only JSON true and false are read; a string such as "true" falls back to the default.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => defaultValue
        };
    }
}
