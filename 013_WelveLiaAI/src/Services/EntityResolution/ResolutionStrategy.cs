namespace WelveLia.AI.Services.EntityResolution;

/// <summary>Which path of <see cref="EntityResolver"/>'s exact-then-normalized-then-embedding
/// cascade produced the match — surfaced in enrichment-job logs so a bad auto-match can be
/// traced back to the fuzzier path that caused it.</summary>
public enum ResolutionStrategy
{
    /// <summary>
    /// Members follow the cascade order, strictest match first.
    /// </summary>
    Exact,
    Normalized,
    Embedding,
}
