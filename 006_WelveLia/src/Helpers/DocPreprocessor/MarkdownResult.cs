namespace WelveLia.Helpers.DocPreprocessor;

/// <summary>
/// Result of one conversion: the Markdown text together with the fragments and the heading outline.
/// </summary>
public sealed record MarkdownResult
(
    string Markdown,                              // Gotowy tekst Markdown
    IReadOnlyList<MarkdownFragment> Fragments,    // Płaska lista wszystkich fragmentów
    IReadOnlyList<DocumentOutlineItem> Outline    // Spłaszczona hierarchia nagłówków (h1–h6)
);

/// <summary>
/// Children is a mutable List, so sub-sections can be added after the item is created.
/// </summary>
public sealed record DocumentOutlineItem(
    string Id,
    string Title,         // Tytuł nagłówka
    int Level,            // 1-6
    List<DocumentOutlineItem> Children); // Hierarchia w dół  (sekcje podrzędne)
