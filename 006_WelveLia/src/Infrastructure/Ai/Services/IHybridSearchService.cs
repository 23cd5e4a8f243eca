namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// The two methods differ only in when highlighting is applied: raw query versus sanitized
/// snippets.
/// </summary>
public interface IHybridSearchService
{
    /// <summary>
    /// Полная проекция с подсветкой по сырому query (common режим + форматирование сниппетов).
    /// </summary>
    Task<IEnumerable<HybridSearchResult>> SearchAsync(HybridSearchParameters parameters);

    /// <summary>
    /// Полная проекция с подсветкой сразу на sanitized-сниппетах.
    /// </summary>
    Task<IEnumerable<HybridSearchResult>> SearchWithHighlightAsync(HybridSearchParameters parameters);
}
