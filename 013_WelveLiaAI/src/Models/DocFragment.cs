/*
 * Holds one document fragment with a Postgres tsvector and a pgvector embedding, and converts it
 * to and from DocFragmentRecord. That record keeps the embedding as optional float memory and has
 * no Fts field, so a round trip leaves Fts null.
 */
using NpgsqlTypes;
using Pgvector;

namespace WelveLia.AI.Models;

/// <summary>
/// Process document fragment with full-text search (FTS) and vector embedding support.
/// Column <c>Fragment</c> in diagrams aliased to <c>ContentMd</c>.
/// </summary>
public class DocFragment
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }

    public string Lang { get; set; } = "ru";
    // 'paragraph' | 'row' | 'table' | 'item' | 'step' | 'normative' | 'act' | 'decision' | 'court' | 'role' ('table' = Postgres table sentinel)
    public string Kind { get; set; } = "paragraph";
    public string ContentMd { get; set; } = "";
    public string ContentPlain { get; set; } = "";

    public NpgsqlTsVector Fts { get; set; } = null!;
    public Vector Embedding { get; set; } = null!;

    public string[] SectionPath { get; set; } = Array.Empty<string>();
    public string Meta { get; set; } = "{}";

    /// <summary>
    /// A null or zero-length Embedding maps to a null record Embedding; otherwise its floats are
    /// wrapped in a ReadOnlyMemory.
    /// </summary>
    public DocFragmentRecord ToRecord()
    {
        return new DocFragmentRecord
        {
            Id = Id,
            DocumentId = DocumentId,
            Lang = Lang,
            Kind = Kind,
            ContentMd = ContentMd,
            ContentPlain = ContentPlain,
            Embedding = Embedding != null && Embedding.ToArray().Length > 0
                ? new ReadOnlyMemory<float>(Embedding.ToArray())
                : null,
            SectionPath = SectionPath,
            Meta = Meta
        };
    }

    /// <summary>
    /// Never leaves Embedding or SectionPath null: a missing or empty record embedding becomes an
    /// empty Vector, and a null path becomes an empty array.
    /// </summary>
    public static DocFragment FromRecord(DocFragmentRecord record)
    {
        return new DocFragment
        {
            Id = record.Id,
            DocumentId = record.DocumentId,
            Lang = record.Lang,
            Kind = record.Kind,
            ContentMd = record.ContentMd,
            ContentPlain = record.ContentPlain,
            Embedding = record.Embedding.HasValue && record.Embedding.Value.Length > 0
                ? new Vector(record.Embedding.Value.ToArray())
                : new Vector(Array.Empty<float>()),
            SectionPath = record.SectionPath ?? Array.Empty<string>(),
            Meta = record.Meta
        };
    }
}
