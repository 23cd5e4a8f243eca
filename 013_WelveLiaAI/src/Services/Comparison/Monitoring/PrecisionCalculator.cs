/*
 * Estimates how precisely a Petri net model matches observed behaviour by replaying aligned trace
 * variants. At each visible prefix it compares the visible transitions the model enables with
 * those the log actually took. Compute walks each variant's fired transitions and records, per
 * prefix, the enabled set, the observed set and the summed variant weight, then returns a weighted
 * average of observed over enabled. EnabledNonSilent finds the enabled set by exploring markings
 * reachable through silent transitions, with MarkingKey merging equal markings. Skipped variants
 * or a cut-off exploration mark the result degraded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public sealed record AlignedVariant(TraceAlignment Alignment, int Weight);

public sealed record PrecisionResult(
    double Precision,
    bool Degraded,
    string? Limitation = null);

public sealed class PrecisionCalculator
{
    public const string Method = "aligned-prefix-precision-v2";
    /// <summary>
    /// Maximum number of distinct markings one silent-transition closure may visit before it stops
    /// and reports a partial enabled set.
    /// </summary>
    private const int SilentClosureBound = 5_000;

    public PrecisionResult Compute(
        PetriNet model,
        IReadOnlyList<AlignedVariant> aligned,
        CancellationToken cancellationToken = default)
    {
        var inputPlaces = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.PlaceToTransition);
        var outputPlaces = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.TransitionToPlace);
        var transitions = model.Transitions.ToDictionary(transition => transition.Id);
        var enabledTotals = new Dictionary<string, HashSet<string>>();
        var allowedTotals = new Dictionary<string, HashSet<string>>();
        var prefixWeights = new Dictionary<string, long>();
        var incomplete = false;

        foreach (var variant in aligned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A variant whose alignment search was cut off, that fired nothing, or that has no
            // positive weight adds nothing, but the result is flagged incomplete.
            if (variant.Alignment.SearchBoundHit || variant.Alignment.FiredTransitionIds.Count == 0 || variant.Weight <= 0)
            {
                incomplete = true;
                continue;
            }

            // Replay starts with a single token on the initial place.
            var marking = new Dictionary<string, int> { [model.InitialPlace.Id] = 1 };
            // Holds the marking right after the last visible transition; enabled sets are computed
            // from it, so silent moves taken since then are rediscovered by the closure.
            var prefixMarking = marking;
            var prefix = string.Empty;
            foreach (var transitionId in variant.Alignment.FiredTransitionIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ids absent from the model are neither counted nor fired.
                if (!transitions.TryGetValue(transitionId, out var transition))
                    continue;
                if (!transition.IsSilent)
                {
                    // A prefix's enabled set is computed once, from the first variant that reaches
                    // it, and is then reused by later variants.
                    if (!enabledTotals.ContainsKey(prefix))
                    {
                        var (enabled, bounded) = EnabledNonSilent(
                            prefixMarking,
                            model,
                            inputPlaces,
                            outputPlaces,
                            cancellationToken);
                        incomplete |= bounded;
                        enabledTotals[prefix] = enabled;
                    }

                    GetOrAdd(allowedTotals, prefix).Add(transitionId);
                    // Weights add per prefix: variants of weight 3 and 2 that both start with a
                    // visible step give the empty prefix weight 5.
                    prefixWeights[prefix] = prefixWeights.GetValueOrDefault(prefix) + variant.Weight;
                }

                marking = PetriNetSemantics.Fire(transition, marking, inputPlaces, outputPlaces);
                if (!transition.IsSilent)
                {
                    // Length-prefixing keeps concatenation unambiguous: ids a then bc give
                    // 1:a2:bc, which differs from ab then c, 2:ab1:c.
                    prefix += $"{transition.Id.Length}:{transition.Id}";
                    prefixMarking = marking;
                }
            }
        }

        // With no usable visible step there is nothing to measure, so precision is reported as 1.0
        // but degraded.
        if (prefixWeights.Count == 0)
            return new PrecisionResult(1.0, true, "precision_no_observations");

        double precision = 0, weights = 0;
        foreach (var (prefix, weight) in prefixWeights)
        {
            // Prefixes with no reachable visible transition are left out of both sums.
            if (enabledTotals[prefix].Count == 0) continue;
            var allowed = allowedTotals[prefix].Count;
            // Example: weight 3 with 2 of 4 enabled observed gives 1.5, weight 1 with 1 of 1 gives
            // 1, so the result is 2.5 / 4 = 0.625.
            precision += weight * (allowed / (double)enabledTotals[prefix].Count);
            weights += weight;
        }

        return new PrecisionResult(weights > 0 ? precision / weights : 1.0, incomplete, incomplete ? "precision_incomplete" : null);
    }

    private static (HashSet<string> Enabled, bool Bounded) EnabledNonSilent(
        Dictionary<string, int> start,
        PetriNet model,
        IReadOnlyDictionary<string, List<string>> inputPlaces,
        IReadOnlyDictionary<string, List<string>> outputPlaces,
        CancellationToken cancellationToken)
    {
        var enabled = new HashSet<string>();
        var visited = new HashSet<string>();
        var queue = new Queue<Dictionary<string, int>>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The check runs before dequeuing, so at most SilentClosureBound + 1 markings are
            // expanded, and the set found so far is returned as bounded.
            if (visited.Count > SilentClosureBound)
                return (enabled, true);
            var marking = queue.Dequeue();
            // Markings already expanded are skipped, which stops silent cycles from looping
            // forever.
            if (!visited.Add(MarkingKey(marking)))
                continue;
            foreach (var transition in model.Transitions)
            {
                if (!PetriNetSemantics.IsEnabled(transition, marking, inputPlaces))
                    continue;
                // Silent transitions extend the search, while visible ones end it on that branch
                // and are recorded as enabled.
                if (transition.IsSilent)
                    queue.Enqueue(PetriNetSemantics.Fire(transition, marking, inputPlaces, outputPlaces));
                else
                    enabled.Add(transition.Id);
            }
        }
        return (enabled, false);
    }

    /// <summary>
    /// Drops empty places and sorts by place id, so p2:1, p1:2 and p3:0 become p1:2|p2:1.
    /// </summary>
    private static string MarkingKey(Dictionary<string, int> marking) =>
        string.Join("|", marking.Where(pair => pair.Value > 0).OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}:{pair.Value}"));

    /// <summary>
    /// Returns the existing set, or stores and returns a new empty one.
    /// </summary>
    private static HashSet<string> GetOrAdd(Dictionary<string, HashSet<string>> map, string key)
        => map.TryGetValue(key, out var existing) ? existing : map[key] = [];
}
