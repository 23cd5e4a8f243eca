using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Alphabet.Splitting;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Splits heavy unnamed (role) keys by position in embedding space.</summary>
internal static class GenericKeyLetters
{
    /// <param name="hashes">Event hashes, parallel to weights/applications/keys.</param>
    /// <param name="weights">Occurrence counts of the events (how many times the event happens).</param>
    /// <param name="applications">Application of each event; one key has one application.</param>
    /// <param name="applicationWork">Summary occurrence counts (how much time the events take) of applications.</param>
    /// <param name="letterKeys">Key of each event (empty = no key); events with equal keys are one letter.</param>
    /// <param name="cap">Target size of one alphabet letter.</param>
    /// <param name="minLetterOccurrences">Minimum size for both sides of a split.</param>
    /// <param name="vectorsOf">Vectors of event hashes, when a key needs splitting.</param>
    /// <param name="maxDegreeOfParallelism">Maximum degree of parallelism for heavy calculations.</param>
    /// <param name="maxLeaves">Maximum leaves of the split.</param>
    /// <param name="pcaDimension">Dimension the event vectors are reduced to before splitting.</param>
    /// <returns>
    /// For every event, a label that names the letter of its key, or -1 when the event has no key.
    /// Labels of one part of a key are one letter; labels of different keys differ.
    /// </returns>
    public static async Task<GenericKeyLettersResult> AssignAsync(
        IReadOnlyList<string> hashes,
        IReadOnlyList<double> weights,
        IReadOnlyList<string> applications,
        IReadOnlyList<string> letterKeys,
        IReadOnlyDictionary<string, double> applicationWork,
        double cap,
        int minLetterOccurrences,
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<float[]>>> vectorsOf,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken,
        int maxLeaves = LetterSplitter.MaxLeaves,
        int pcaDimension = LetterSplitter.PcaDimension)
    {
        // At least one worker is required by the split and the reduction below.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDegreeOfParallelism, 1);
        int eventCount = hashes.Count;
        if (weights.Count != eventCount || applications.Count != eventCount || letterKeys.Count != eventCount)
        {
            throw new ArgumentException(
                $"Hashes ({eventCount}), weights ({weights.Count}), applications ({applications.Count}) " +
                $"and letter keys ({letterKeys.Count}) differ in count.");
        }

        // Events with an empty key are never visited again, so they keep the label -1.
        var labels = new int[eventCount];
        Array.Fill(labels, -1);

        Dictionary<string, List<int>> positionsByKey = new(StringComparer.Ordinal);
        for (int index = 0; index < eventCount; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            string key = letterKeys[index];
            if (key.Length == 0) continue;
            if (!positionsByKey.TryGetValue(key, out List<int>? positions)) { positions = []; positionsByKey[key] = positions; }
            positions.Add(index);
        }

        Dictionary<string, double> keyWeight = positionsByKey.ToDictionary(
            pair => pair.Key, pair => pair.Value.Sum(position => weights[position]), StringComparer.Ordinal);
        // The key's application is read from its first event, which relies on a key having a
        // single application.
        Dictionary<string, string> applicationOfKey = positionsByKey.ToDictionary(
            pair => pair.Key, pair => applications[pair.Value[0]], StringComparer.Ordinal);
        // An application without recorded work gives 0, so the cap is 0 and any splittable key
        // with positive weight exceeds it.
        double ApplicationWork(string key) =>
            applicationWork.GetValueOrDefault(applicationOfKey[key], 0.0);

        // Labels are handed out in this order, and every tie is broken down to the key text, so
        // equal input gives equal labels.
        List<string> order = [.. positionsByKey.Keys
            .OrderByDescending(ApplicationWork)
            .ThenBy(key => applicationOfKey[key], StringComparer.Ordinal)
            .ThenByDescending(key => keyWeight[key])
            .ThenBy(key => key, StringComparer.Ordinal)];

        // Vectors for all events are fetched and reduced once, and only when the first key needs
        // splitting; they are indexed by event position.
        var reduced = (IReadOnlyList<float[]>?)null;

        int nextLabel = 0;
        int splitKeyCount = 0;
        foreach (string key in order)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<int> positions = positionsByKey[key];
            // For example, cap 0.02 and application work 4000 give a cap of 80 for this key.
            double weightCap = cap * ApplicationWork(key);
            string role = LetterKeyParts.GenericLetterRole(key);
            // Keys without a role and keys with the background role stay whole.
            bool splittable = role.Length > 0 && !string.Equals(role, "фон", StringComparison.Ordinal);
            // Groups hold indices into positions, not event indices; the default is one group of
            // all of them.
            IReadOnlyList<int[]> groups = [Enumerable.Range(0, positions.Count).ToArray()];
            // The key must be over the cap and heavy enough for both sides to reach the minimum,
            // and it must have at least two events.
            if (splittable && keyWeight[key] > weightCap && keyWeight[key] >= 2 * minLetterOccurrences && positions.Count > 1)
            {
                if (reduced is null)
                {
                    IReadOnlyList<float[]> vectors = await VectorsAsync(hashes, vectorsOf, cancellationToken);
                    reduced = PrincipalSubspace.Reduce(vectors, pcaDimension, LetterSplitter.PcaSample, maxDegreeOfParallelism, cancellationToken);
                }
                groups = LetterSplitter.Split(
                    positions.Select(position => reduced[position]).ToList(),
                    positions.Select(position => weights[position]).ToList(), weightCap,
                    minLetterOccurrences, maxLeaves, distanceFloor: LetterSplitter.DistanceFloor, maxDegreeOfParallelism, cancellationToken);
                // Only keys that really split into several letters are counted.
                if (groups.Count > 1) splitKeyCount++;
            }
            foreach (int[] group in groups)
            {
                // Each group gets the next label, so labels run from 0 to nextLabel - 1 without
                // gaps.
                foreach (int position in group) labels[positions[position]] = nextLabel;
                nextLabel++;
            }
        }
        // Counts the distinct applications that have at least one keyed event.
        int masks = applicationOfKey.Values.Distinct(StringComparer.Ordinal).Count();
        return new GenericKeyLettersResult(labels, masks, nextLabel, splitKeyCount);
    }

    private static async Task<IReadOnlyList<float[]>> VectorsAsync(
        IReadOnlyList<string> hashes,
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<float[]>>> vectorsOf,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<float[]> vectors = await vectorsOf(hashes, cancellationToken);
        // A count mismatch would break the lookup of vectors by event position.
        if (vectors.Count != hashes.Count) throw new InvalidOperationException($"Vector source returned {vectors.Count} vectors for {hashes.Count} events.");
        return vectors;
    }
}
