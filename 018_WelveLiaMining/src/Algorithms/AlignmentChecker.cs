/*
 * Aligns event traces against a Petri net with a lowest-cost-first search and reports fitness and
 * deviations. BuildContext indexes the net's visible transitions by activity name, plus its input
 * and output place arcs, once per model. Align uses that context to search one trace. Check runs
 * Align on each trace in turn, counts perfect traces and searches that hit the state cap, and
 * turns log and model moves into deviations. Check stops early once too many searches have hit the
 * cap.
 */
using WelveLia.Mining.Models;
namespace WelveLia.Mining.Algorithms;
public sealed class AlignmentChecker
{
    /// <summary>
    /// Cap on dequeued states for one trace. Past it, Align gives up and returns an empty alignment
    /// flagged as a bound hit, with fitness 0 and cost equal to the trace length.
    /// </summary>
    private const int MaxStates = 100000;
    /// <summary>
    /// Check never stops early before this many traces have been aligned.
    /// </summary>
    private const int ApplicabilityProbeTraces = 10;
    /// <summary>
    /// Check stops once more than this share of the aligned traces hit the cap, for example 6 of
    /// 10.
    /// </summary>
    private const double MaxSearchBoundHitShare = 0.5;

    public AlignmentContext BuildContext(PetriNet model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var inputPlaces = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.PlaceToTransition);
        var outputPlaces = PetriNetSemantics.BuildPlaceIndex(model, ArcDirection.TransitionToPlace);
        // Silent transitions are left out of this index, so Align can fire them only through its
        // model-move branch, where they cost nothing.
        return new AlignmentContext
        {
            Model = model,
            TransitionIndex = model.Transitions.Where(transition => !transition.IsSilent).GroupBy(transition => transition.ActivityName).ToDictionary(group => group.Key, group => group.ToList()),
            InputPlaces = inputPlaces,
            OutputPlaces = outputPlaces
        };
    }

    public AlignmentConformanceResult Check(PetriNet model, IReadOnlyList<EventTrace> traces)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(traces);

        var context = BuildContext(model);
        var alignments = new List<TraceAlignment>(traces.Count);
        var deviations = new List<ConformanceDeviation>();
        var perfectTraces = 0;
        var boundHits = 0;
        foreach (var trace in traces)
        {
            var alignment = Align(context, trace);
            alignments.Add(alignment);
            if (alignment.SearchBoundHit)
            {
                boundHits++;
            }

            // Cost 0 means the alignment holds only sync moves and silent firings.
            if (alignment.Cost == 0)
            {
                perfectTraces++;
            }

            foreach (var move in alignment.Moves)
            {
                if (move.Type == AlignmentMoveType.LogMove)
                {
                    // A log move becomes an "unexpected" deviation for the observed activity at
                    // its trace position.
                    deviations.Add(new ConformanceDeviation(trace.CaseId, "unexpected", string.Empty, move.LogActivity, move.TracePosition ?? 0));
                }
                else if (move.Type == AlignmentMoveType.ModelMove)
                {
                    // A model move becomes a "missing" deviation for the model activity at the
                    // position where it was inserted.
                    deviations.Add(new ConformanceDeviation(trace.CaseId, "missing", move.ModelActivity ?? string.Empty, null, move.TracePosition ?? 0));
                }
            }

            // With 10 traces aligned and 6 bound hits, 6 > 5, so the loop breaks. Later traces are
            // then not aligned and not counted in the totals.
            if (alignments.Count >= ApplicabilityProbeTraces && boundHits > alignments.Count * MaxSearchBoundHitShare)
            {
                break;
            }
        }

        // Fitness is averaged only over the aligned traces, and is 1 when there are none.
        return new AlignmentConformanceResult(alignments.Count > 0 ? alignments.Average(alignment => alignment.Fitness) : 1d, perfectTraces, alignments.Count, deviations, alignments);
    }

    public TraceAlignment Align(AlignmentContext context, EventTrace trace, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(trace);
        var model = context.Model;
        var transitionIndex = context.TransitionIndex;
        var inputPlacesIndex = context.InputPlaces;
        var outputPlaces = context.OutputPlaces;
        // Events are ordered by timestamp, and OrderBy is stable, so events with equal timestamps
        // keep their input order.
        var sequence = trace.Events.OrderBy(eventItem => eventItem.Timestamp).Select(eventItem => eventItem.ActivityName).ToList();
        var start = new SearchState(
            new Dictionary<string, int> { [model.InitialPlace.Id] = 1 },
            0,
            0,
            new List<AlignmentMove>(),
            new List<string>());

        // The priority is the accumulated cost, and every move costs 0 or 1. So the first goal
        // state dequeued has the lowest total cost.
        var queue = new PriorityQueue<SearchState, int>();
        queue.Enqueue(start, 0);
        var visited = new HashSet<string>();
        var states = 0;

        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every dequeue counts toward the cap, including duplicates that are skipped just
            // after.
            if (++states > MaxStates)
            {
                return new TraceAlignment(trace.CaseId, Array.Empty<AlignmentMove>(), 0d, sequence.Count, Array.Empty<string>(), true);
            }

            var current = queue.Dequeue();
            var key = BuildStateKey(current.Marking, current.TracePosition);
            // A state with the same marking and trace position was already dequeued at an equal or
            // lower cost, so this one is skipped.
            if (!visited.Add(key))
            {
                continue;
            }

            // The goal is reached when every event is consumed and the final place holds a token.
            // Other places may still hold tokens.
            if (current.TracePosition >= sequence.Count && current.Marking.GetValueOrDefault(model.FinalPlace.Id) > 0)
            {
                var moveCount = current.Moves.Count;
                var cost = current.Cost;
                // Silent firings add no moves. For example, 4 moves with total cost 1 give fitness
                // 0.75.
                var fitness = moveCount > 0 ? 1d - (double)cost / moveCount : 1d;
                return new TraceAlignment(trace.CaseId, current.Moves, fitness, current.Cost, current.FiredTransitionIds, false);
            }

            if (current.TracePosition < sequence.Count)
            {
                var activityName = sequence[current.TracePosition];
                // A sync move fires a visible transition whose name matches the next event. It
                // advances the trace and adds no cost.
                if (transitionIndex.TryGetValue(activityName, out var matches))
                {
                    foreach (var transition in matches)
                    {
                        if (!PetriNetSemantics.IsEnabled(transition, current.Marking, inputPlacesIndex))
                        {
                            continue;
                        }

                        var nextMarking = PetriNetSemantics.Fire(transition, current.Marking, inputPlacesIndex, outputPlaces);
                        var nextMoves = new List<AlignmentMove>(current.Moves)
                        {
                            new AlignmentMove(AlignmentMoveType.Sync, activityName, activityName, current.TracePosition)
                        };
                        var nextFired = new List<string>(current.FiredTransitionIds) { transition.Id };
                        var nextState = new SearchState(nextMarking, current.TracePosition + 1, current.Cost, nextMoves, nextFired);
                        queue.Enqueue(nextState, nextState.Cost);
                    }
                }

                {
                    var nextMoves = new List<AlignmentMove>(current.Moves)
                    {
                        new AlignmentMove(AlignmentMoveType.LogMove, activityName, null, current.TracePosition)
                    };
                    // A log move skips the event and leaves the marking unchanged, at cost 1.
                    var nextState = new SearchState(current.Marking, current.TracePosition + 1, current.Cost + 1, nextMoves, new List<string>(current.FiredTransitionIds));
                    queue.Enqueue(nextState, nextState.Cost);
                }
            }

            // Model moves may fire any enabled transition, even one matching the next event. They
            // do not advance the trace position.
            foreach (var transition in model.Transitions.Where(transition => PetriNetSemantics.IsEnabled(transition, current.Marking, inputPlacesIndex)))
            {
                var nextMarking = PetriNetSemantics.Fire(transition, current.Marking, inputPlacesIndex, outputPlaces);
                var moveCost = transition.IsSilent ? 0 : 1;
                var nextMoves = new List<AlignmentMove>(current.Moves);
                if (!transition.IsSilent)
                {
                    nextMoves.Add(new AlignmentMove(AlignmentMoveType.ModelMove, null, transition.ActivityName, current.TracePosition));
                }

                var nextFired = new List<string>(current.FiredTransitionIds) { transition.Id };
                var nextState = new SearchState(nextMarking, current.TracePosition, current.Cost + moveCost, nextMoves, nextFired);
                queue.Enqueue(nextState, nextState.Cost);
            }
        }

        // The queue ran out without reaching the goal, so fitness is 0 and cost is the trace
        // length, but the result is not flagged as a bound hit.
        return new TraceAlignment(trace.CaseId, Array.Empty<AlignmentMove>(), 0d, sequence.Count, Array.Empty<string>(), false);
    }

    private static string BuildStateKey(Dictionary<string, int> marking, int tracePosition)
    {
        // Zero counts are dropped and places are sorted, so equal markings give equal keys. For
        // example, position 2 with {p1:1, p0:0, end:2} gives "2|end:2;p1:1".
        return tracePosition + "|" + string.Join(";", marking.Where(kvp => kvp.Value > 0).OrderBy(kvp => kvp.Key).Select(kvp => kvp.Key + ":" + kvp.Value));
    }

    /// <summary>
    /// Each successor builds new move and fired-ID lists, so sibling states never share those
    /// lists.
    /// </summary>
    private sealed record SearchState(
        Dictionary<string, int> Marking,
        int TracePosition,
        int Cost,
        List<AlignmentMove> Moves,
        List<string> FiredTransitionIds);
}
