/*
 * Memoizes diff and conformance results per (baseline, candidate) snapshot pair. Rules that differ
 * only in thresholds therefore share one computation, for as long as the cache instance lives.
 */
using WelveLia.AI.Models.Comparison;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Кэш расчётов diff и конформанса. Ключ — только пара снимков (эталон, кандидат),
/// поэтому разные пороги переиспользуют один и тот же расчёт.
/// </summary>
public sealed class ComparisonEvaluationCache
{
    /// <summary>
    /// Key order matters: (A, B) and (B, A) are separate entries. Nothing is ever evicted.
    /// </summary>
    private readonly Dictionary<(Guid, Guid), ComparisonDiff> _diffs = new();
    private readonly Dictionary<(Guid, Guid), ConformanceMetrics> _conformance = new();

    public async Task<ComparisonDiff> GetOrAddDiffAsync(
        Guid baselineId,
        Guid candidateId,
        Func<Task<ComparisonDiff>> factory)
    {
        var key = (baselineId, candidateId);
        if (_diffs.TryGetValue(key, out var cached))
            return cached;

        // If the factory throws, nothing is stored, so a later call for the same pair runs the
        // factory again.
        var computed = await factory();
        _diffs[key] = computed;
        return computed;
    }

    public async Task<ConformanceMetrics> GetOrAddConformanceAsync(
        Guid baselineId,
        Guid candidateId,
        Func<Task<ConformanceMetrics>> factory)
    {
        var key = (baselineId, candidateId);
        if (_conformance.TryGetValue(key, out var cached))
            return cached;

        var computed = await factory();
        _conformance[key] = computed;
        return computed;
    }
}
