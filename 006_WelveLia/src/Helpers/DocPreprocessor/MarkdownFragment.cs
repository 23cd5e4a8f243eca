/*
 * Holds one piece of converted content: its kind, raw markdown or HTML text, and optional heading,
 * list, table or media details.
 */
namespace WelveLia.Helpers.DocPreprocessor;

public sealed record MarkdownFragment
(
    string Id,
    FragmentType Type,
    string Text,            // surowy markdown lub HTML
    int? HeadingLevel = null,
    bool? Ordered = null,
    int? ListLevel = null,
    IReadOnlyList<IReadOnlyList<string>>? Table = null,
    string? MediaRef = null
);
