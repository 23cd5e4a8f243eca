/*
 * Carries one row of a combined full-text and vector search, with its score in Rank; unlike
 * DocFragment, Id and DocumentId are long values rather than Guids.
 */
using NpgsqlTypes;
using Pgvector;

namespace WelveLia.AI.Models;

/// <summary>
/// Row of a hybrid (full-text + vector) search result with its rank.
/// </summary>
public class HybridRow
{
    public long Id { get; set; }
    public long DocumentId { get; set; }

    public string Lang { get; set; } = "ru";
    public string Kind { get; set; } = "paragraph";
    public string ContentMd { get; set; } = "";
    public string ContentPlain { get; set; } = "";

    public NpgsqlTsVector Fts { get; set; } = null!;
    public Vector Embedding { get; set; } = null!;

    public string[] SectionPath { get; set; } = Array.Empty<string>();
    public string Meta { get; set; } = "{}";

    public float Rank { get; set; }
}
