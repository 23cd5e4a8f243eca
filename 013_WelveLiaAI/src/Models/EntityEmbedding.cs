using System;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Persistence.Entities;
using Pgvector;

namespace WelveLia.AI.Models;

/// <summary>
/// Embedding for a graph/map entity (Block or NodeDoc) or for a query-context
/// string, computed with the SAME text-embedding-3-large model as
/// doc_fragments so cosine distance is comparable across the whole store.
/// </summary>
public class EntityEmbedding : IHasCreatedAt
{
    public Guid Id { get; set; }
    public EntityEmbeddingKind Kind { get; set; }

    /// <summary>
    /// Tenancy key: the owning business process. Nullable only for
    /// QueryContext rows (no single owning process — queried by <see cref="TextHash"/>).
    /// </summary>
    public Guid? BusinessProcessId { get; set; }
    /// <summary>
    /// Null for QueryContext rows, which have no owning process.
    /// </summary>
    public BusinessProcess? BusinessProcess { get; set; }

    /// <summary>Id of the embedded entity (Block.Id or NodeDoc.Id); NULL for QueryContext rows.</summary>
    public Guid? SourceId { get; set; }

    /// <summary>The text that was embedded — for QueryContext rows this is the ContextHash string.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>SHA-256 of <see cref="Text"/>; part of the unique key (with Kind) — the idempotent upsert target.</summary>
    public string TextHash { get; set; } = string.Empty;

    /// <summary>
    /// Must come from the same model and length as fragment embeddings; pgvector cannot measure
    /// distance between vectors of different length.
    /// </summary>
    public Vector Embedding { get; set; } = null!;
    /// <summary>
    /// No default here, unlike FragmentNodeMap, so callers must set it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
