namespace WelveLia.Mining.Algorithms;

using WelveLia.Mining.Models;

/// <summary>
/// Counts 2-loops (A→B→A) per consecutive-activity pair.
/// Pure: deterministic, no I/O, traces in event order.
/// </summary>
public static class LengthTwoLoopCounter
{
    /// <summary>Counts the 2-loops per <see cref="ActivityPair"/>; identical input yields an identical map.</summary>
    /// <param name="traces">Traces with events in their log order. Must not be null.</param>
    /// <returns>2-loop count by ordered pair of consecutive activities; an empty map when no trace has ≥3 events.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="traces"/> is null.</exception>
    public static IReadOnlyDictionary<ActivityPair, int> Count(IReadOnlyList<EventTrace> traces)
    {
        ArgumentNullException.ThrowIfNull(traces);

        var counts = new Dictionary<ActivityPair, int>();

        foreach (var trace in traces)
        {
            // A 2-loop needs at least three events, so shorter traces cannot contribute.
            if (trace.Events.Count < 3) continue;

            // Events are re-sorted by timestamp. The sort is stable, so events with equal
            // timestamps keep their log order.
            var sequence = trace.Events.OrderBy(e => e.Timestamp).Select(e => e.ActivityName).ToList();

            // Windows overlap. For example, A, B, A, B, A counts (A,B) twice and (B,A) once.
            for (var i = 0; i + 2 < sequence.Count; i++)
            {
                var a = sequence[i];
                var b = sequence[i + 1];
                if (a == b) continue;               // a self-loop is not a 2-loop
                if (sequence[i + 2] != a) continue; // need a at both i and i+2

                var pair = new ActivityPair(a, b);
                counts[pair] = counts.GetValueOrDefault(pair) + 1;
            }
        }

        return counts;
    }
}
