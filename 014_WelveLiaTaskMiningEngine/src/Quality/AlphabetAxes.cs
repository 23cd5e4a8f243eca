/*
 * Scores a mined alphabet on three axes and folds them into one control objective. The first axis
 * is the share of routine user actions that operation windows cover. The second is how often
 * consecutive distinct inputs of one application keep their letter. The third is how far one
 * letter concentrates an application's input beyond its largest single input or signature. The
 * three axis methods are independent and stateless. Objective takes their outputs together with
 * two caps, so a caller computes the axes first and then scores them.
 */
using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Quality;

internal static class AlphabetAxes
{
    // A cluster engulfs an application when readers keep finding it in other clusters.
    public const double MinApplicationShare = 0.02;

    /// <summary>
    /// Lower bound on a cap used as a divisor in Objective, so a zero cap still gives a finite
    /// miss; any excess over such a cap then yields a very large miss.
    /// </summary>
    private const double CapFloor = 1e-9;

    // Coverage of routine — the share of routine-covered user actions some operation encloses
    // — from the reference and the mined operations.
    public static double CoverageOfRoutine(
        RoutineReference reference,
        IReadOnlyList<Operation> operations,
        CancellationToken cancellationToken)
    {
        // One flag per event, sized to each trace's routine array; operation traces absent from
        // the reference are skipped below and add nothing.
        var matched = reference.RoutineByTrace.ToDictionary(
            entry => entry.Key,
            entry => new bool[entry.Value.Length]);
        foreach (var operation in operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var (trace, windows) in operation.WindowsByTrace)
            {
                if (!matched.TryGetValue(trace, out var flags))
                {
                    continue;
                }

                foreach (var window in windows)
                {
                    // The upper end is clamped to the flag array, so a window running past the
                    // trace's end marks only the events that exist.
                    for (var index = window.FirstEvent;
                         index <= Math.Min(window.LastEvent, flags.Length - 1);
                         index++)
                    {
                        flags[index] = true;
                    }
                }
            }
        }

        long denominator = 0, numerator = 0;
        foreach (var (trace, routine) in reference.RoutineByTrace)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var known = reference.KnownByTrace[trace];
            var flags = matched[trace];
            for (var index = 0; index < routine.Length; index++)
            {
                // Only events that are both routine and known enter the denominator. For example,
                // 4 such events with 3 of them flagged give 0.75.
                if (!routine[index] || !known[index])
                {
                    continue;
                }

                denominator++;
                if (flags[index])
                {
                    numerator++;
                }
            }
        }

        // With no routine-and-known events at all, the result is 0 rather than a division by zero.
        return denominator > 0 ? (double)numerator / denominator : 0.0;
    }

    // Self-transition — occurred transitions linking two occurrences of the same application,
    // letter included, over all such transitions.
    public static double SelfTransition(
        IReadOnlyList<(long Trace, IReadOnlyList<string> Sequence)> sequences,
        IReadOnlyDictionary<string, int> letterOf,
        IReadOnlyDictionary<string, string> applicationOf,
        CancellationToken cancellationToken)
    {
        long denominator = 0, numerator = 0;
        foreach (var (_, sequence) in sequences)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? previous = null;
            foreach (var hash in sequence)
            {
                // Unlettered hashes are skipped without resetting previous, so a transition
                // bridges across them to the next lettered hash.
                if (!letterOf.TryGetValue(hash, out var letter))
                {
                    continue;
                }

                // Consecutive repeats of the same hash collapse into one occurrence and are not
                // counted as transitions.
                if (previous is not null && string.Equals(hash, previous, StringComparison.Ordinal))
                {
                    continue;
                }

                if (previous is not null)
                {
                    var previousLetter = letterOf[previous];
                    var previousApplication = applicationOf.GetValueOrDefault(previous, "");
                    // A transition counts only when both letters are non-negative and both hashes
                    // map to the same non-empty application. For example, A, B and C in one
                    // application with letters 1, 1 and 2 give A→B (match) and B→C (no match), so
                    // the result is 1/2.
                    if (previousLetter >= 0 && letter >= 0
                        && previousApplication.Length > 0
                        && string.Equals(
                            previousApplication, applicationOf.GetValueOrDefault(hash, ""),
                            StringComparison.Ordinal))
                    {
                        denominator++;
                        if (previousLetter == letter)
                        {
                            numerator++;
                        }
                    }
                }

                previous = hash;
            }
        }

        return denominator > 0 ? (double)numerator / denominator : 0.0;
    }

    // Headroom — one letter engulfing a large share of the applications, the shortfall in
    // symbols aside. The largest positive excess, else zero.
    public static double HeadroomMax(
        IReadOnlyDictionary<string, int> occurrencesOf,
        IReadOnlyDictionary<string, string> applicationOf,
        IReadOnlyDictionary<string, int> letterOf,
        IReadOnlyDictionary<string, string>? signatureOf = null,
        double minApplicationShare = MinApplicationShare)
    {
        // Hashes with an empty application never join a group and are ignored for headroom.
        var byApplication = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (hash, application) in applicationOf)
        {
            if (application.Length == 0)
            {
                continue;
            }

            if (!byApplication.TryGetValue(application, out var members))
            {
                byApplication[application] = members = [];
            }

            members.Add(hash);
        }

        // The applications decide, by input share, whether any cluster engulfs enough of them to count
        var totalOccurrences = occurrencesOf.Values.Sum(count => (double)count);
        // With no occurrences at all, shares are undefined and headroom is 0.
        if (totalOccurrences <= 0)
        {
            return 0.0;
        }

        var worst = 0.0;
        foreach (var members in byApplication.Values)
        {
            var applicationOccurrences = members.Sum(
                hash => (double)occurrencesOf.GetValueOrDefault(hash));
            // Two floors guard the share: too small an input share, or none at all
            if (applicationOccurrences < minApplicationShare * totalOccurrences
                || applicationOccurrences <= 0)
            {
                continue;
            }

            // Only hashes with a non-negative letter take part; missing letters default to -1 and
            // are excluded.
            var metric = members
                .Where(hash => letterOf.GetValueOrDefault(hash, -1) >= 0)
                .ToList();
            if (metric.Count == 0)
            {
                continue;
            }

            // The baseline is the largest single hash's share of its application. It is a share of
            // the whole application, not only of the lettered members.
            var perApplicationFraction = metric.Max(hash => occurrencesOf.GetValueOrDefault(hash))
                                         / applicationOccurrences;
            if (signatureOf is not null)
            {
                // When signatures are given, hashes sharing a non-empty signature are pooled. If
                // the pooled share is larger, it raises the baseline, so a letter that only
                // gathers one signature is not charged as excess.
                var pooled = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (var hash in metric)
                {
                    var signature = signatureOf.GetValueOrDefault(hash, "");
                    if (signature.Length > 0)
                    {
                        pooled[signature] = pooled.GetValueOrDefault(signature) + occurrencesOf.GetValueOrDefault(hash);
                    }
                }
                if (pooled.Count > 0)
                {
                    perApplicationFraction = Math.Max(perApplicationFraction, pooled.Values.Max() / applicationOccurrences);
                }
            }

            var letterFractions = new Dictionary<int, long>();
            foreach (var hash in metric)
            {
                letterFractions[letterOf[hash]] = letterFractions.GetValueOrDefault(letterOf[hash])
                                                  + occurrencesOf.GetValueOrDefault(hash);
            }
            // For example, h1 with 60 and h2 with 40 occurrences, both letter 0, give a per-letter
            // share of 1.0 against a baseline of 0.6, an excess of 0.4. If both hashes share one
            // signature, the baseline becomes 1.0 and the excess is 0.
            var perLetterFraction = letterFractions.Values.Max() / applicationOccurrences;
            worst = Math.Max(worst, perLetterFraction - perApplicationFraction);
        }

        return Math.Max(worst, 0.0);
    }

    // The control objective over the three axes: a scalar scoring control
    // settings — a report with the band reached, and the miss of each exceeded threshold relative to its ceiling.
    public static (double Objective, bool MetBand, double Miss) Objective(
        double coverageOfRoutine,
        double selfTransition,
        double headroomMax,
        double headroomCap,
        double selfTransitionCap)
    {
        var headroomExcess = Math.Max(headroomMax - headroomCap, 0.0);
        var transitionExcess = Math.Max(selfTransition - selfTransitionCap, 0.0);
        // Each excess is taken relative to its cap. For example, a cap of 0.2 and a headroom of
        // 0.3 give 0.1 / 0.2 = 0.5.
        var miss = headroomExcess / Math.Max(headroomCap, CapFloor)
                   + transitionExcess / Math.Max(selfTransitionCap, CapFloor);
        var metBand = miss <= 0.0;
        // In band, the objective is 1 plus coverage, which lies in [1, 2] for a coverage in [0,
        // 1]. Out of band it is 1 / (1 + miss), which stays below 1, so any in-band setting
        // outranks every out-of-band one. A miss of 0.5 gives about 0.667.
        return (metBand ? 1.0 + coverageOfRoutine : 1.0 / (1.0 + miss), metBand, miss);
    }
}
