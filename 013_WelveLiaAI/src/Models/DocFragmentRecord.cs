namespace WelveLia.AI.Models;

/// <summary>
/// Store-neutral copy of DocFragment without the full-text vector. Embedding is null when no vector
/// exists.
/// </summary>
public class DocFragmentRecord
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }

    public string Lang { get; set; } = "ru";
    // 'paragraph' | 'row' | 'table' | 'item' | 'step' | 'normative' | 'act' | 'decision' | 'court' | 'role' ('table' = Postgres table sentinel)
    public string Kind { get; set; } = "paragraph";
    public string ContentMd { get; set; } = "";
    public string ContentPlain { get; set; } = "";

    /// <summary>
    /// Nullable, so an absent embedding differs from an empty buffer.
    /// </summary>
    public ReadOnlyMemory<float>? Embedding { get; set; }

    public string[] SectionPath { get; set; } = Array.Empty<string>();
    public string Meta { get; set; } = "{}";
}
