/*
 * One row of a hybrid search, filled by column alias. HighlightedSnippet stays null from
 * SearchAsync, which selects NULL for it.
 */
namespace WelveLia.Infrastructure.Ai.Services;

public class HybridSearchResult
{
    public Guid FragmentId { get; set; }
    public float Score { get; set; }
    public float FtRank { get; set; }
    public float SemRank { get; set; }
    public string Snippet { get; set; } = string.Empty;
    public string? HighlightedSnippet { get; set; }
    public string Meta { get; set; } = "{}";
}
