/*
 * Produces a short model-written explanation of the most frequent process variants, returned
 * together with the variant rows. NarrateWindowAsync loads case traces for a time window and
 * passes them to NarrateFromTracesAsync, which extracts variants, builds summary rows and hands
 * them to NarrateSummariesAsync. That step prompts the model with the top rows, withholds any
 * narrative that fails the number-grounding check and falls back to rows only when the call fails.
 * Every outcome is cached for ten minutes under the caller's key, and hits come back with
 * FromCache set.
 */
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence.Utilities;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Result contract for narrative generation endpoints.</summary>
public sealed record VariantNarrativeResult(
    string? Narrative,
    bool Grounded,
    IReadOnlyList<string> UngroundedNumbers,
    IReadOnlyList<VariantSummaryDto> Variants,
    int TotalCases,
    bool Degraded,
    bool FromCache);

/// <summary>Service responsible for AI narrative generation over discovered process variants.</summary>
public sealed class VariantNarrativeService(
    ILLMService llmService,
    IMemoryCache memoryCache,
    IOcelEventStore ocelStore,
    ILogger<VariantNarrativeService> logger) : IVariantNarrativeService
{
    /// <summary>Capped narrative job: how many top variants to show in the table / send to the LLM.</summary>
    private const int TopVariants = 10;
    /// <summary>Upper bound for the number of variant rows in a result.</summary>
    private const int MaxVariantRows = 200;

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Null gives the default 10; other values are clamped to 1..200, so 0 becomes 1 and 500
    /// becomes 200.
    /// </summary>
    private static int ResolveRowLimit(int? topVariants) =>
        Math.Clamp(topVariants ?? TopVariants, 1, MaxVariantRows);

    public async Task<VariantNarrativeResult> NarrateWindowAsync(
        Guid businessProcessId,
        DateTime fromUtc,
        DateTime toUtc,
        int maxEvents,
        CancellationToken cancellationToken,
        PeriodScopeMode mode = PeriodScopeMode.Created,
        int? topVariants = null)
    {
        var rowLimit = ResolveRowLimit(topVariants);
        // The key covers process, both window bounds in round-trip format, scope mode and the
        // clamped row limit, so requests differing only in row count are cached separately.
        var cacheKey = $"variants-narrative-window:{businessProcessId}:{fromUtc:O}:{toUtc:O}:scope{mode}:top{rowLimit}";
        if (memoryCache.TryGetValue(cacheKey, out VariantNarrativeResult? cached) && cached is not null)
            return cached with { FromCache = true };

        // Traces are requested for object type "Case" with includeAttributes false.
        var traces = await WindowTraceBuilder.BuildAsync(
            ocelStore, businessProcessId, fromUtc, toUtc, "Case", maxEvents, mode, cancellationToken, includeAttributes: false);
        return await NarrateFromTracesAsync(traces, cacheKey, cancellationToken, rowLimit);
    }

    public async Task<VariantNarrativeResult> NarrateFromTracesAsync(
        IReadOnlyList<EventTrace> traces,
        string cacheKey,
        CancellationToken cancellationToken,
        int? topVariants = null)
    {
        // Checked here too because callers can invoke this method directly with their own key; on
        // the window path this repeats a lookup that already missed.
        if (memoryCache.TryGetValue(cacheKey, out VariantNarrativeResult? cached) && cached is not null)
            return cached with { FromCache = true };

        // No traces means no model call: a grounded, non-degraded result with no narrative and
        // zero cases is cached and returned.
        if (traces.Count == 0)
        {
            var empty = new VariantNarrativeResult(
                null, true, Array.Empty<string>(), Array.Empty<VariantSummaryDto>(), 0, false, false);
            memoryCache.Set(cacheKey, empty, CacheTtl);
            return empty;
        }

        var extractor = new VariantExtractor();
        var variants = extractor.Extract(traces);
        // Rows keep the extractor's order and only the first is flagged as the golden path.
        // Coverage and duration are rounded to one decimal, and the fingerprint uses the same
        // VariantFingerprint.Compute that VariantTraceFilter applies to traces.
        var summaries = variants
            .Take(ResolveRowLimit(topVariants))
            .Select((variant, index) => new VariantSummaryDto(
                StepSequence: string.Join("->", variant.ActivitySequence),
                CaseCount: variant.CaseCount,
                CoveragePercent: Math.Round(variant.FrequencyPercent, 1),
                AvgDurationMinutes: Math.Round(variant.AvgDuration.TotalMinutes, 1),
                IsGoldenPath: index == 0,
                Fingerprint: VariantFingerprint.Compute(variant.ActivitySequence)))
            .ToList();

        // Each trace counts as one case; variantCount is the number of all extracted variants, not
        // just the rows kept.
        return await NarrateSummariesAsync(summaries, traces.Count, variants.Count, cacheKey, cancellationToken);
    }

    private async Task<VariantNarrativeResult> NarrateSummariesAsync(
        IReadOnlyList<VariantSummaryDto> summaries,
        int totalCases,
        int variantCount,
        string cacheKey,
        CancellationToken cancellationToken)
    {
        // Up to 200 rows may be returned to the caller, but only the first 10 reach the prompt and
        // the evidence list.
        var sourceTop = summaries.Count > TopVariants
            ? (IReadOnlyList<VariantSummaryDto>)summaries.Take(TopVariants).ToList()
            : summaries;

        // Grounding corpus: only numbers from the prompt itself (hard guardrail — no domain tokens).
        var evidence = BuildEvidence(sourceTop, totalCases, variantCount);

        string? narrative;
        try
        {
            narrative = await llmService.Complete(BuildPrompt(sourceTop, totalCases, variantCount),
                "Ты — аналитик процессов. Объясняешь варианты исполнения процесса бизнес-пользователю. Используй ТОЛЬКО приведённые числа, НЕ вычисляй и НЕ придумывай новых. Без markdown, на русском.",
                cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any exception from the model call other than caller cancellation degrades to raw
            // metrics instead of failing the request.
            logger.LogWarning(ex, "VariantNarrative: LLM-вызов упал для {CacheKey} — деградация к сырым метрикам", cacheKey);
            narrative = null;
        }

        VariantNarrativeResult result;
        // An empty or whitespace answer is handled like a failed call: Degraded is true and only
        // the rows are returned.
        if (string.IsNullOrWhiteSpace(narrative))
        {
            result = new VariantNarrativeResult(null, true, Array.Empty<string>(), summaries, totalCases, Degraded: true, FromCache: false);
        }
        else
        {
            var grounding = NarrativeGrounding.Check(narrative, evidence);
            // When the check reports ungrounded numbers, the narrative text is withheld and those
            // numbers are returned with Grounded false.
            if (grounding.Grounded)
            {
                result = new VariantNarrativeResult(narrative.Trim(), true, Array.Empty<string>(), summaries, totalCases, Degraded: false, FromCache: false);
            }
            else
            {
                logger.LogWarning(
                    "VariantNarrative: нарратив для {CacheKey} незаземлён (числа {Numbers}) — подавлен",
                    cacheKey, string.Join(", ", grounding.UngroundedNumbers));
                result = new VariantNarrativeResult(null, false, grounding.UngroundedNumbers, summaries, totalCases, Degraded: false, FromCache: false);
            }
        }

        // Degraded results are cached as well, so after a failed model call this key is not
        // retried until the entry expires.
        memoryCache.Set(cacheKey, result, CacheTtl);
        return result;
    }

    private static IReadOnlyList<string> BuildEvidence(IReadOnlyList<VariantSummaryDto> summaries, int totalCases, int variantCount)
    {
        // Evidence holds both totals plus each row's case count, coverage and duration; decimals
        // use the invariant culture, so 12.5 is stored as "12.5".
        var evidence = new List<string> { totalCases.ToString(), variantCount.ToString() };
        foreach (var summary in summaries)
        {
            evidence.Add(summary.CaseCount.ToString());
            evidence.Add(summary.CoveragePercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
            evidence.Add(summary.AvgDurationMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return evidence;
    }

    /// <summary>
    /// Each row becomes one line with steps, cases, coverage, average minutes and a golden mark on
    /// the first row.
    /// </summary>
    private static string BuildPrompt(IReadOnlyList<VariantSummaryDto> summaries, int totalCases, int variantCount)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Всего вариантов исполнения: {variantCount}. Всего кейсов: {totalCases}.");
        sb.AppendLine("Топ вариантов (последовательность шагов · кейсов · % покрытия · сред. длительность, мин · golden):");
        foreach (var s in summaries)
            sb.AppendLine($"- {s.StepSequence} · {s.CaseCount} · {s.CoveragePercent}% · {s.AvgDurationMinutes} мин{(s.IsGoldenPath ? " · golden" : string.Empty)}");
        sb.AppendLine();
        sb.AppendLine("Задача: 3-5 предложений — какие варианты доминируют (с % и кейсами), где видны отклонения/rework (длинные/редкие пути), что значимо для бизнеса. Только приведённые числа.");
        return sb.ToString();
    }
}
