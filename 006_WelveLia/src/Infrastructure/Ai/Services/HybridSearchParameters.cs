/*
 * Carries the inputs of a hybrid search; HybridSearchService binds them one to one onto the
 * arguments of the database search functions.
 */
using Pgvector;

namespace WelveLia.Infrastructure.Ai.Services;

public class HybridSearchParameters
{
    public string QueryText { get; set; } = string.Empty;
    /// <summary>
    /// May be null; it is passed to q_embedding as it is.
    /// </summary>
    public Vector? QueryEmbedding { get; set; }
    public string Language { get; set; } = "ru";
    public int MaxResults { get; set; } = 20;
    public int FtPoolSize { get; set; } = 60;
    public int SemPoolSize { get; set; } = 60;
    public int RrfK { get; set; } = 60;
    public float FtWeight { get; set; } = 1.0f;
    public float SemWeight { get; set; } = 1.0f;
    public string? FilterLanguage { get; set; }
    public Guid? FilterDocumentId { get; set; }
    public Guid? FilterNodeId { get; set; }
    public bool UseHighlighting { get; set; } = true;
    /// <summary>
    /// These three word limits are sent only by SearchWithHighlightAsync.
    /// </summary>
    public int HighlightMaxWords { get; set; } = 35;
    public int HighlightMinWords { get; set; } = 15;
    public int HighlightShortWord { get; set; } = 3;
}
