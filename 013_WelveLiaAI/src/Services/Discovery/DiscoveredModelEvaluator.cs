/*
 * Scores a discovered Petri net. It aligns the most frequent variants against the model under a
 * time budget and computes precision only when no limitation has been recorded. It then returns
 * fitness, precision, counts, limitations and the unstructured regions of the process tree. The
 * status is "unavailable" when precision is null, "sampled" when precision exists but limitations
 * were recorded, and "complete" otherwise.
 */
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery;

public static class DiscoveredModelEvaluator
{
    public static DiscoveredModelQuality Evaluate(
        Guid runId, PetriNet model, ProcessTree? tree, double? fitness,
        IReadOnlyList<ProcessVariant> variants, int totalCases, CancellationToken cancellationToken)
    {
        // Only the variants with the most cases are checked, up to MaxPrecisionVariants.
        var sampled = variants.OrderByDescending(v => v.CaseCount).Take(DiscoveryPipelineLimits.MaxPrecisionVariants).ToList();
        var aligned = new List<AlignedVariant>();
        var limitations = new List<string>();
        var boundHits = 0; var alignedCases = 0; var tested = 0;
        double? precision = null;
        try
        {
            // The linked token adds a time limit on top of the caller's token, so expiry of either
            // one stops the alignment and precision work.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(DiscoveryPipelineLimits.ModelQualityBudget);
            var checker = new AlignmentChecker();
            var ctx = checker.BuildContext(model);
            foreach (var variant in sampled)
            {
                budget.Token.ThrowIfCancellationRequested();
                // Each variant gets synthetic timestamps one tick apart, which keeps the activity
                // order.
                var events = variant.ActivitySequence
                    .Select((a, i) => new ActivityEvent(a, DateTime.UnixEpoch.AddTicks(i)))
                    .ToList();
                var alignment = checker.Align(ctx, new EventTrace($"variant:{tested}", events), budget.Token);
                tested++;
                if (alignment.SearchBoundHit) boundHits++;
                else
                {
                    aligned.Add(new AlignedVariant(alignment, variant.CaseCount));
                    alignedCases += variant.CaseCount;
                }
                // This is an early stop. With 10 variants tested and 6 search-bound hits, 6 > 5,
                // so the probe stops. With 5 hits it continues.
                if (tested >= 10 && boundHits > tested / 2) { limitations.Add("alignment_probe_stopped"); break; }
            }
            if (boundHits > 0) limitations.Add("alignment_search_bound");
            if (sampled.Count == 0) limitations.Add("no_variants");
            // Any bound hit, or an empty sample, leaves precision null.
            if (limitations.Count == 0)
            {
                var precisionResult = new PrecisionCalculator().Compute(model, aligned, budget.Token);
                if (precisionResult.Degraded) limitations.Add(precisionResult.Limitation ?? "precision_incomplete");
                else precision = precisionResult.Precision;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This runs only when the time budget expired, because the filter lets the caller's
            // own cancellation propagate.
            limitations.Add("quality_time_budget");
        }
        // Rethrows if the caller cancelled, even when nothing threw inside the try block.
        cancellationToken.ThrowIfCancellationRequested();
        // This is added after precision is computed, so it does not block precision but does make
        // the status "sampled". For example, 80 aligned cases out of 100 adds it.
        if (alignedCases < totalCases) limitations.Add("variant_sample");
        return new DiscoveredModelQuality(
            runId, fitness, "token-replay", precision, "aligned-prefix-precision-v2",
            precision == null ? "unavailable" : limitations.Count > 0 ? "sampled" : "complete",
            totalCases, variants.Count, aligned.Count, alignedCases, boundHits, limitations,
            tree == null ? [] : ProcessTreeDiagnostics.FindUnstructuredRegions(tree), DateTime.UtcNow);
    }
}
