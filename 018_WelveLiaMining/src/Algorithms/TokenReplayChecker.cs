/*
 * Replays each trace's events in timestamp order against a Petri net that starts with one token in
 * the initial place, counting produced, consumed, missing and remaining tokens, then turns the
 * totals over all traces into one fitness value. Check builds the lookups once per model: visible
 * transitions by activity name, input and output places per transition, and a SilentReachability
 * of silent chains. Every trace replay shares these. When a visible transition's input place is
 * empty, TryProvideToken fires silent transitions into the same marking and bumps the same
 * counters through ref parameters. Unknown activities and tokens that can't be supplied become
 * deviations.
 */
using WelveLia.Mining.Internal;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Token-replay conformance checker for <see cref="PetriNet"/> models.
/// A missing input token may be supplied by firing a chain of silent
/// (tau) transitions before a visible activity fires; only tokens that
/// cannot be supplied that way count as <c>missing</c>.
/// </summary>
public sealed class TokenReplayChecker
{
    /// <summary>
    /// Fitness is computed from token counts summed across all traces, not averaged from per-trace
    /// fitness values.
    /// </summary>
    public ConformanceResult Check(
        PetriNet model,
        IReadOnlyList<EventTrace> traces)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(traces);

        var deviations = new List<ConformanceDeviation>();
        var producedTokens = 0;
        var consumedTokens = 0;
        var missingTokens = 0;
        var remainingTokens = 0;
        var conformingTraceCount = 0;

        // Silent transitions are left out so an event can never match a tau. If several visible
        // transitions share an activity name, only the first one in model.Transitions order is
        // ever fired.
        var transitionIndex = model.Transitions
            .Where(transition => !transition.IsSilent)
            .GroupBy(transition => transition.ActivityName)
            .ToDictionary(group => group.Key, group => group.First());
        var inputPlacesIndex = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.PlaceToTransition);
        var outputPlacesIndex = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.TransitionToPlace);

        // Built once here and reused unchanged for every trace.
        var reachability = SilentReachability.Build(model, inputPlacesIndex, outputPlacesIndex);

        foreach (var trace in traces)
        {
            var result = ReplayTrace(model, trace, transitionIndex, reachability, inputPlacesIndex, outputPlacesIndex);
            producedTokens += result.Produced;
            consumedTokens += result.Consumed;
            missingTokens += result.Missing;
            remainingTokens += result.Remaining;

            if (result.IsConforming) conformingTraceCount++;
            deviations.AddRange(result.Deviations);
        }

        var fitness = CalculateFitness(producedTokens, consumedTokens, missingTokens, remainingTokens);
        return new ConformanceResult(fitness, conformingTraceCount, traces.Count, deviations);
    }

    private static TraceReplayResult ReplayTrace(
        PetriNet model,
        EventTrace trace,
        Dictionary<string, Transition> transitionIndex,
        SilentReachability reachability,
        Dictionary<string, List<string>> inputPlacesIndex,
        Dictionary<string, List<string>> outputPlacesIndex)
    {
        // Marking maps place id to token count; absent places count as zero. The initial token
        // counts as one produced token.
        var marking = new Dictionary<string, int>();
        marking[model.InitialPlace.Id] = 1;

        var produced = 1;
        var consumed = 0;
        var missing = 0;
        var deviations = new List<ConformanceDeviation>();

        // OrderBy is stable, so events with equal timestamps keep their order within the trace.
        var ordered = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
        for (var eventIndex = 0; eventIndex < ordered.Count; eventIndex++)
        {
            var activityName = ordered[eventIndex].ActivityName;
            // An activity with no visible transition records an "unexpected" deviation and leaves
            // the marking and counters untouched.
            if (!transitionIndex.TryGetValue(activityName, out var transition))
            {
                deviations.Add(new ConformanceDeviation(trace.CaseId, "unexpected", string.Empty, activityName, eventIndex));
                continue;
            }

            var inputPlaces = inputPlacesIndex.GetValueOrDefault(transition.Id) ?? [];
            foreach (var inputId in inputPlaces)
            {
                if (marking.GetValueOrDefault(inputId) > 0)
                {
                    marking[inputId]--;
                    consumed++;
                    continue;
                }

                // A true result means the target place now holds at least one token, possibly
                // after firing silent transitions, so it is taken exactly as in the direct case.
                if (reachability.TryProvideToken(inputId, marking, inputPlacesIndex, outputPlacesIndex, ref produced, ref consumed))
                {
                    marking[inputId]--;
                    consumed++;
                    continue;
                }

                // The absent token is treated as created and consumed at once. Missing and
                // consumed both rise, and the marking stays at zero instead of going negative.
                // Example: an empty input place gives missing 1, consumed 1.
                missing++;
                consumed++;
                deviations.Add(new ConformanceDeviation(trace.CaseId, "missing", activityName, null, eventIndex));
            }

            // Outputs are produced only after every input is handled, so a transition never feeds
            // its own inputs.
            var outputPlaces = outputPlacesIndex.GetValueOrDefault(transition.Id) ?? [];
            foreach (var outputId in outputPlaces)
            {
                marking[outputId] = marking.GetValueOrDefault(outputId) + 1;
                produced++;
            }
        }

        // Tries to bring a token into an empty final place through silent transitions. The return
        // value isn't checked, so an unreachable final place adds no missing count here.
        if (marking.GetValueOrDefault(model.FinalPlace.Id) == 0)
        {
            reachability.TryProvideToken(model.FinalPlace.Id, marking, inputPlacesIndex, outputPlacesIndex, ref produced, ref consumed);
        }

        // Every token left over counts as remaining except one in the final place. Example: final
        // place 2, another place 1 gives remaining 2.
        var remaining = marking.Sum(kvp => kvp.Key == model.FinalPlace.Id ? Math.Max(0, kvp.Value - 1) : kvp.Value);
        return new TraceReplayResult(produced, consumed, missing, remaining, deviations);
    }

    /// <summary>
    /// Fires the transitions in path order, taking one token from each input place and adding one
    /// to each output place, with counters updated by ref. No enablement check is made here.
    /// </summary>
    private static void FireSilentPath(
        IReadOnlyList<Transition> path,
        Dictionary<string, int> marking,
        IReadOnlyDictionary<string, List<string>> inputPlacesIndex,
        IReadOnlyDictionary<string, List<string>> outputPlacesIndex,
        ref int produced,
        ref int consumed)
    {
        foreach (var silent in path)
        {
            foreach (var inputId in inputPlacesIndex.GetValueOrDefault(silent.Id) ?? [])
            {
                marking[inputId] = marking.GetValueOrDefault(inputId) - 1;
                consumed++;
            }
            foreach (var outputId in outputPlacesIndex.GetValueOrDefault(silent.Id) ?? [])
            {
                marking[outputId] = marking.GetValueOrDefault(outputId) + 1;
                produced++;
            }
        }
    }

    /// <summary>
    /// Fitness is 1 − ½·missing/consumed − ½·remaining/produced, floored at 0. Example: produced
    /// 10, consumed 10, missing 2, remaining 1 gives 1 − 0.1 − 0.05 = 0.85. Zero produced and zero
    /// consumed, as with no traces, gives 1.0.
    /// </summary>
    private static double CalculateFitness(int produced, int consumed, int missing, int remaining)
    {
        if (consumed == 0 && produced == 0) return 1.0;
        var missingRatio = consumed > 0 ? (double)missing / consumed : 0.0;
        var remainingRatio = produced > 0 ? (double)remaining / produced : 0.0;
        return Math.Max(0.0, 1.0 - 0.5 * missingRatio - 0.5 * remainingRatio);
    }

    /// <summary>
    /// Pre-built, per-model index that answers "given that I need one
    /// more token in place P, can I get one by firing a (possibly
    /// multi-hop) chain of silent transitions — and if so, which
    /// transitions are on that chain?" A shortest-path BFS over the
    /// silent sub-net is computed once per model and reused for every
    /// trace.
    /// </summary>
    private sealed class SilentReachability
    {
        /// <summary>
        /// MaxPathLength caps BFS chains at 8 transitions. MaxMergeRounds caps how many merge
        /// firings one token request may make.
        /// </summary>
        private const int MaxPathLength = 8;
        private const int MaxMergeRounds = 8;
        /// <summary>
        /// Maps a (source, target) place pair to the shortest chain of single-input silent
        /// transitions between them.
        /// </summary>
        private readonly Dictionary<(string Source, string Target), List<Transition>> _pathsByEndpoints;
        /// <summary>
        /// Lists every silent transition under each of its input places, including multi-input
        /// merges that never appear in chains.
        /// </summary>
        private readonly Dictionary<string, List<Transition>> _silentByInputPlace;
        /// <summary>
        /// True only when the model has no silent transitions at all.
        /// </summary>
        private readonly bool _isEmpty;

        private SilentReachability(
            Dictionary<(string Source, string Target), List<Transition>> pathsByEndpoints,
            Dictionary<string, List<Transition>> silentByInputPlace,
            bool isEmpty)
        {
            _pathsByEndpoints = pathsByEndpoints;
            _silentByInputPlace = silentByInputPlace;
            _isEmpty = isEmpty;
        }

        public static SilentReachability Build(
            PetriNet model,
            IReadOnlyDictionary<string, List<string>> inputPlacesIndex,
            IReadOnlyDictionary<string, List<string>> outputPlacesIndex)
        {
            // Only single-input silent transitions become chain edges, because such a hop needs
            // nothing beyond the token at its source. Multi-input ones are reachable only as
            // merges.
            var edgesByPlace = new Dictionary<string, List<(string Target, Transition Silent)>>(StringComparer.Ordinal);
            var silentByInputPlace = new Dictionary<string, List<Transition>>(StringComparer.Ordinal);

            var hasAnyEdge = false;
            foreach (var transition in model.Transitions)
            {
                if (!transition.IsSilent) continue;
                // Set for any silent transition, even one without input places, so _isEmpty
                // depends only on whether silent transitions exist.
                hasAnyEdge = true;
                var inputs = inputPlacesIndex.GetValueOrDefault(transition.Id);
                if (inputs is null || inputs.Count == 0) continue;

                foreach (var inputId in inputs)
                {
                    if (!silentByInputPlace.TryGetValue(inputId, out var list))
                    {
                        list = new List<Transition>();
                        silentByInputPlace[inputId] = list;
                    }
                    list.Add(transition);
                }

                if (inputs.Count == 1)
                {
                    foreach (var outputId in outputPlacesIndex.GetValueOrDefault(transition.Id) ?? [])
                    {
                        if (!edgesByPlace.TryGetValue(inputs[0], out var edges))
                        {
                            edges = new List<(string, Transition)>();
                            edgesByPlace[inputs[0]] = edges;
                        }
                        edges.Add((outputId, transition));
                    }
                }
            }

            var pathsByEndpoints = new Dictionary<(string Source, string Target), List<Transition>>();
            // Runs one BFS from every place that has an outgoing single-input silent edge.
            foreach (var startPlace in edgesByPlace.Keys)
            {
                CollectPathsFrom(startPlace, edgesByPlace, pathsByEndpoints);
            }

            return new SilentReachability(pathsByEndpoints, silentByInputPlace, !hasAnyEdge);
        }

        private static void CollectPathsFrom(
            string startPlace,
            Dictionary<string, List<(string Target, Transition Silent)>> edgesByPlace,
            Dictionary<(string, string), List<Transition>> pathsByEndpoints)
        {
            var queue = new Queue<(string Place, List<Transition> Path)>();
            queue.Enqueue((startPlace, new List<Transition>()));
            // Visited is per start place, so the first path to reach a target is shortest in hops.
            // The start place never gets a (p, p) entry.
            var visited = new HashSet<string>(StringComparer.Ordinal) { startPlace };

            while (queue.Count > 0)
            {
                var (place, path) = queue.Dequeue();
                // Paths already 8 transitions long are not extended, so farther places stay
                // unreachable.
                if (path.Count >= MaxPathLength) continue;

                foreach (var (target, silent) in edgesByPlace.GetValueOrDefault(place) ?? [])
                {
                    if (!visited.Add(target)) continue;
                    var newPath = new List<Transition>(path) { silent };
                    // Every place reached is recorded, intermediates included, so later lookups
                    // can start mid-chain.
                    pathsByEndpoints[(startPlace, target)] = newPath;
                    queue.Enqueue((target, newPath));
                }
            }
        }

        /// <summary>
        /// Attempts to manufacture one token in
        /// <paramref name="targetPlace"/>, firing the silent chain
        /// that did it. Prefers a shortest path from some
        /// already-marked place; otherwise fires the first enabled
        /// silent merge whose output reaches the target and tries
        /// again, for a bounded number of rounds.
        /// </summary>
        public bool TryProvideToken(
            string targetPlace,
            Dictionary<string, int> marking,
            IReadOnlyDictionary<string, List<string>> inputPlacesIndex,
            IReadOnlyDictionary<string, List<string>> outputPlacesIndex,
            ref int produced,
            ref int consumed)
        {
            if (_isEmpty) return false;

            // Each round checks the target, then tries a shortest direct chain, else fires one
            // enabled merge and loops. Example: a merge needing A and B outputs M, and a chain M→T
            // exists. Round 1 fires the merge and round 2 fires M→T.
            for (var iteration = 0; iteration < MaxMergeRounds; iteration++)
            {
                if (marking.GetValueOrDefault(targetPlace) > 0) return true;

                var directPath = FindPathFromMarking(marking, targetPlace);
                if (directPath is not null)
                {
                    FireSilentPath(directPath, marking, inputPlacesIndex, outputPlacesIndex, ref produced, ref consumed);
                    return true;
                }

                var mergeStep = FindEnabledMergeTowards(targetPlace, marking, inputPlacesIndex, outputPlacesIndex);
                if (mergeStep is null) return false;
                FireSilentPath(new[] { mergeStep }, marking, inputPlacesIndex, outputPlacesIndex, ref produced, ref consumed);
            }

            // After the last round, success depends only on whether the final merge itself put a
            // token into the target.
            return marking.GetValueOrDefault(targetPlace) > 0;
        }

        private Transition? FindEnabledMergeTowards(
            string targetPlace,
            IReadOnlyDictionary<string, int> marking,
            IReadOnlyDictionary<string, List<string>> inputPlacesIndex,
            IReadOnlyDictionary<string, List<string>> outputPlacesIndex)
        {
            // Returns the first enabled silent transition found in marking enumeration order, not
            // necessarily the best one.
            foreach (var (markedPlace, contribution) in marking)
            {
                if (contribution <= 0) continue;
                if (!_silentByInputPlace.TryGetValue(markedPlace, out var candidates)) continue;

                foreach (var silent in candidates)
                {
                    if (!PetriNetSemantics.IsEnabled(silent, marking, inputPlacesIndex)) continue;
                    foreach (var outputId in outputPlacesIndex.GetValueOrDefault(silent.Id) ?? [])
                    {
                        // A merge qualifies if it outputs the target directly or into a place with
                        // a precomputed chain to the target.
                        if (outputId == targetPlace || _pathsByEndpoints.ContainsKey((outputId, targetPlace)))
                        {
                            return silent;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Picks the shortest chain from any marked place. Ties keep whichever marked place was
        /// enumerated first.
        /// </summary>
        private List<Transition>? FindPathFromMarking(IReadOnlyDictionary<string, int> marking, string targetPlace)
        {
            List<Transition>? best = null;
            foreach (var (source, contribution) in marking)
            {
                if (contribution <= 0) continue;
                if (!_pathsByEndpoints.TryGetValue((source, targetPlace), out var path)) continue;
                if (best is null || path.Count < best.Count) best = path;
            }
            return best;
        }
    }
}
