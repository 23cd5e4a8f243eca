/*
 * Assigns each kept event hash that the sampled alphabet did not cluster to one of the sampled
 * letters, then returns the merged table with counts. ExtendAsync looks up candidate letters for
 * each remaining event by its application, caption, generic and value keys. An event with no
 * candidates becomes noise, one with a single candidate takes it, and one with several is
 * deferred. ChooseNearestAsync settles the deferred events by the highest cosine similarity
 * between the event's embedding and each candidate's centroid. Each new row then copies the mute
 * flag, role, key and caption recorded for its letter in the sampled rows.
 */
using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>
/// Clustered is the sampled row count, Remainder the number of appended events, and
/// RemainderUnknown how many of those stayed noise.
/// </summary>
public sealed record ExtrapolationSummary(int Clustered, int Remainder, int RemainderUnknown);

/// <summary>
/// Переносит алфавит, построенный по выборке, на все оставшиеся уникальные события без повторного HDBSCAN.
/// Соседи ищутся по ключам буквы; если для события кандидатов несколько, выбирается
/// ближайший к центроиду кластера по эмбеддингу. Если кандидатов нет, событие остаётся шумом.
/// </summary>
public static class AlphabetExtrapolator
{
    /// <summary>
    /// Norm lower bound, so a zero vector is divided by 1e-12 and stays all zeros instead of
    /// becoming NaN.
    /// </summary>
    private const double NormFloor = 1.0e-12;
    /// <summary>
    /// Marks noise both in sampled rows and in the assignments made here.
    /// </summary>
    private const int NoiseClusterId = -1;

    public static async Task<(AlphabetTable Table, ExtrapolationSummary Summary)> ExtendAsync(
        AlphabetTable sampled,
        IReadOnlyList<string> keptHashes,
        EventKeyIndex keys,
        IVectorStore store,
        CancellationToken cancellationToken)
    {
        var clusteredHashes = sampled.Rows.Select(static row => row.UniqueHash).ToHashSet(StringComparer.Ordinal);
        // Remainder follows the order of keptHashes, and the index positions used below refer to
        // it.
        var remainder = keptHashes.Where(hash => !clusteredHashes.Contains(hash)).ToList();
        if (remainder.Count == 0)
        {
            // Nothing to extend, so the sampled table object itself is returned with zero
            // remainder.
            return (sampled, new ExtrapolationSummary(sampled.Rows.Count, 0, 0));
        }

        // Index built from the sampled (LetterKey, ClusterId) pairs; it answers which letters
        // match a remainder event's keys.
        var by = KeyedLetters.FromRows(sampled.Rows.Select(static row => (row.LetterKey, row.ClusterId)));

        // assigned[i] holds the letter for remainder[i]; undecided keeps the positions that had
        // more than one candidate, together with their candidate lists.
        var assigned = new int[remainder.Count];
        var undecided = new List<(int Position, IReadOnlyList<int> Candidates)>();
        for (var index = 0; index < remainder.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            var hash = remainder[index];
            var candidates = by.Candidates(
                Applications.ApplicationOf(keys.ProcessName(hash)),
                keys.CaptionKey(hash),
                keys.GenericKey(hash),
                keys.ValueKey(hash));
            // The first candidate is the default. With candidates [4, 9], the event starts as
            // letter 4 and keeps it unless ChooseNearestAsync finds a closer centroid.
            assigned[index] = candidates.Count == 0 ? NoiseClusterId : candidates[0];
            if (candidates.Count > 1)
            {
                undecided.Add((index, candidates));
            }
        }

        if (undecided.Count > 0)
        {
            await ChooseNearestAsync(sampled, remainder, undecided, assigned, store, cancellationToken);
        }

        // Per-letter attributes are taken from the sampled rows; when several rows share a
        // ClusterId, the last row seen wins.
        var masteryByLetter = new Dictionary<int, bool>();
        var roleByLetter = new Dictionary<int, string>();
        var keyByLetter = new Dictionary<int, string>();
        var captionByLetter = new Dictionary<int, string>();
        foreach (var row in sampled.Rows)
        {
            masteryByLetter[row.ClusterId] = row.IsMute;
            roleByLetter[row.ClusterId] = row.LetterRole;
            keyByLetter[row.ClusterId] = row.LetterKey;
            captionByLetter[row.ClusterId] = row.LetterCaption;
        }

        var rows = new List<AlphabetRow>(sampled.Rows.Count + remainder.Count);
        rows.AddRange(sampled.Rows);
        for (var index = 0; index < remainder.Count; index++)
        {
            var letter = assigned[index];
            rows.Add(new AlphabetRow(
                remainder[index],
                letter,
                masteryByLetter.GetValueOrDefault(letter),
                roleByLetter.GetValueOrDefault(letter, string.Empty),
                keyByLetter.GetValueOrDefault(letter, string.Empty),
                captionByLetter.GetValueOrDefault(letter, string.Empty)));
        }

        // Counts remainder events still marked as noise; ChooseNearestAsync only ever overwrites
        // with a real letter.
        var unknown = assigned.Count(static letter => letter == NoiseClusterId);
        return (new AlphabetTable(rows), new ExtrapolationSummary(sampled.Rows.Count, remainder.Count, unknown));
    }

    /// <summary>
    /// Replaces the default first-candidate choice for each undecided event with the candidate
    /// whose centroid direction is closest to the event's embedding.
    /// </summary>
    private static async Task ChooseNearestAsync(
        AlphabetTable sampled,
        IReadOnlyList<string> remainder,
        List<(int Position, IReadOnlyList<int> Candidates)> undecided,
        int[] assigned,
        IVectorStore store,
        CancellationToken cancellationToken)
    {
        var centroidRows = LetterCentroids.CentroidRows(sampled);
        var requested = undecided.Select(item => remainder[item.Position]);
        // Vectors for the non-noise centroid rows and for the undecided events are merged and
        // deduplicated ordinally, so a single store read serves both.
        var pointHashes = centroidRows
            .Where(static row => row.ClusterId != NoiseClusterId)
            .Select(static row => row.UniqueHash)
            .Concat(requested)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var pointVectors = await VectorReads.RequireAsync(store, pointHashes, cancellationToken);

        var centroids = LetterCentroids.Compute(centroidRows, pointVectors, cancellationToken, 0.95).Centroids;
        // Caches unit centroids, so each letter is normalized once across all undecided events.
        var centroidUnit = new Dictionary<int, double[]>();
        foreach (var (position, candidates) in undecided)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hash = remainder[position];
            if (!pointVectors.TryGetValue(hash, out var raw))
            {
                throw new InvalidOperationException($"в сторе нет вектора события {hash}");
            }

            var unit = Normalized(raw);
            var best = NoiseClusterId;
            var bestDot = double.NegativeInfinity;
            // Both sides are unit vectors, so the dot product is cosine similarity. The strict >
            // keeps the earlier candidate on ties, and with 0.8 versus 0.6 the first wins.
            foreach (var candidate in candidates)
            {
                if (!centroids.TryGetValue(candidate, out var centroid))
                {
                    // A candidate without a centroid cannot be compared and is skipped.
                    continue;
                }

                if (!centroidUnit.TryGetValue(candidate, out var centroidDirection))
                {
                    centroidDirection = Normalized(centroid);
                    centroidUnit[candidate] = centroidDirection;
                }

                double dot = 0.0;
                for (var component = 0; component < centroidDirection.Length; component++)
                {
                    dot += centroidDirection[component] * unit[component];
                }

                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = candidate;
                }
            }

            // If no candidate had a centroid, best stays noise and the default first candidate
            // from ExtendAsync remains.
            if (best != NoiseClusterId)
            {
                assigned[position] = best;
            }
        }
    }

    /// <summary>
    /// Float overload used for store vectors; squares are accumulated in double.
    /// </summary>
    private static double[] Normalized(IReadOnlyList<float> vector)
    {
        double sumOfSquares = 0.0;
        foreach (var component in vector)
        {
            sumOfSquares += (double)component * component;
        }

        // Example: [3, 4] gives norm 5 and the result [0.6, 0.8].
        var norm = Math.Max(Math.Sqrt(sumOfSquares), NormFloor);
        return vector.Select(component => component / norm).ToArray();
    }

    /// <summary>
    /// Double overload used for computed centroids.
    /// </summary>
    private static double[] Normalized(double[] vector)
    {
        double sumOfSquares = 0.0;
        foreach (var component in vector)
        {
            sumOfSquares += component * component;
        }

        var norm = Math.Max(Math.Sqrt(sumOfSquares), NormFloor);
        return vector.Select(component => component / norm).ToArray();
    }
}
