/*
 * Gives each distinct training event hash a letter (an integer label) and returns a table of rows
 * plus a summary of counts and weight shares. Each hash is weighted by how often it occurs in the
 * tokenized log. A first caption-then-value-prefix pass, started at letter 0, only marks which
 * positions stay unlettered. Those positions get generic keys and are labelled by
 * GenericKeyLetters, using vectors read from the store. The caption pass then runs again, starting
 * after the generic letters, so generic, caption and prefix letters form one contiguous range.
 * LetterKinds then classifies each label, which decides which rows count as background.
 */
namespace WelveLia.TaskMining.Engine.Alphabet;

using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Vectors;

/// <summary>Caption-then-value lettering for the training distinct set.</summary>
public static class AlphabetBuilder
{
    public static async Task<(AlphabetTable Table, AlphabetSummary Summary)> BuildAsync(
        IReadOnlyList<string> trainHashes,
        EventKeyIndex keys,
        TokenizedLog log,
        IVectorStore store,
        AlphabetSettings settings,
        CancellationToken cancellationToken)
    {
        // This check runs before any work, so a parallelism of zero or less throws
        // ArgumentOutOfRangeException before any vectors are read.
        ArgumentOutOfRangeException.ThrowIfLessThan(settings.MaxDegreeOfParallelism, 1);
        cancellationToken.ThrowIfCancellationRequested();
        var total = trainHashes.Count;
        var minOccurrences = settings.LetterMinOccurrences;
        var counts = OccurrenceCounts.ByHash(log, cancellationToken);
        var weights = new double[total];
        for (var index = 0; index < total; index++)
        {
            // A hash missing from the log, or counted zero or fewer times, still weighs 1, so
            // every event adds to thresholds and shares; for example, a count of 7 gives weight 7
            // and a count of 0 gives 1.
            weights[index] = counts.TryGetValue(trainHashes[index], out var count) && count > 0 ? count : 1;
        }

        // Caption lettering is the spine; values split what the captions leave unlettered.
        var applications = new string[total];
        // All six arrays share the positions of trainHashes, which lets SignedEvents and the later
        // loops reach an event by its position alone.
        var signatures = new string[total];
        var roles = new string[total];
        var captionKeys = new string[total];
        var captionsShown = new string[total];
        var valueKeys = new string[total];
        for (var position = 0; position < total; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            var hash = trainHashes[position];
            applications[position] = Applications.ApplicationOf(keys.ProcessName(hash));
            signatures[position] = keys.Signature(hash);
            roles[position] = keys.ControlRole(hash);
            captionKeys[position] = keys.CaptionKey(hash);
            captionsShown[position] = keys.CaptionShown(hash);
            valueKeys[position] = keys.ValueKey(hash);
        }

        var events = new SignedEvents(applications, captionKeys, captionsShown, valueKeys, weights, minOccurrences);
        // This first pass is used only to find which positions get no caption or prefix letter;
        // its numbering is thrown away because the final letters are renumbered after the generic
        // ones.
        var (tree, _, _) = events.Letters(0, cancellationToken);
        var intree = new bool[total];
        for (var position = 0; position < total; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            // True marks a position the first pass left unlettered (LetterOf returned -1); these
            // positions are the ones the generic stage handles.
            intree[position] = events.LetterOf(tree, position) < 0;
        }

        // rest maps an index in the generic-stage lists back to a position in the full arrays;
        // dtRest, appWeightsRest and appsRest keep that same order.
        var rest = Enumerable.Range(0, total).Where(position => intree[position]).ToList();
        var dtRest = rest.Select(position => trainHashes[position]).ToList();
        var appWeightsRest = rest.Select(position => weights[position]).ToList();
        var appsRest = rest.Select(position => applications[position]).ToList();
        var finalKeys = LetterBuilders.BuildGenericLetterKeys(
            appsRest, dtRest.Select(keys.GenericKey).ToList(), appWeightsRest, minOccurrences);
        var letterKeys = new string[total];
        // The empty string stays as the key of any position not given one below.
        Array.Fill(letterKeys, "");
        for (var index = 0; index < rest.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            letterKeys[rest[index]] = finalKeys[index];
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Generic labelling receives the total weight per application over all events, not only
        // over rest, and fetches vectors on demand through VectorsAsync.
        var generic = await GenericKeyLetters.AssignAsync(
            dtRest,
            appWeightsRest,
            appsRest,
            finalKeys,
            ApplicationWork(applications, weights),
            settings.RepairLetterCap,
            minOccurrences,
            (hashes, token) => VectorsAsync(store, hashes, token),
            settings.MaxDegreeOfParallelism,
            cancellationToken);
        // This second pass starts at generic.LetterCount, so letters are contiguous: with 5
        // generic, 3 caption and 2 prefix letters, captions get 5 to 7 and prefixes get 8 and 9.
        var (letters, captionCount, prefix) = events.Letters(generic.LetterCount, cancellationToken);
        var shownKeys = letters.KeysByLetter();
        var labels = new int[total];
        for (var index = 0; index < rest.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            labels[rest[index]] = generic.Labels[index];
        }

        for (var position = 0; position < total; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            // Positions lettered in the first pass take their label and shown key from the
            // renumbered second pass; rest positions keep their generic label.
            if (!intree[position])
            {
                var label = events.LetterOf(letters, position);
                labels[position] = label;
                letterKeys[position] = shownKeys[label];
            }
        }

        for (var position = 0; position < total; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            // A negative label means the event got no letter, so any generic key set earlier is
            // cleared.
            if (labels[position] < 0)
            {
                letterKeys[position] = "";
            }
        }

        var (kinds, controlRoles) = LetterKinds.Of(labels, weights, signatures, roles, cancellationToken);
        var rows = new List<AlphabetRow>(total);
        double weighted = 0, treeWeight = 0, backgroundWeight = 0, unsignedWeight = 0;
        for (var position = 0; position < total; position++)
        {
            DistinctRows.CheckCancellation(position, cancellationToken);
            var label = labels[position];
            // An unlabelled event, or a label that LetterKinds left unclassified, counts as the
            // "фоновая" kind.
            var kind = label >= 0 ? kinds.GetValueOrDefault(label, "фоновая") : "фоновая";
            var background = string.Equals(kind, "фоновая", StringComparison.Ordinal);
            weighted += weights[position];
            // treeWeight adds up the weight of the events that the first pass lettered by caption
            // or value prefix.
            if (!intree[position])
            {
                treeWeight += weights[position];
            }

            if (background)
            {
                backgroundWeight += weights[position];
            }

            if (string.Equals(kind, "без подписи", StringComparison.Ordinal))
            {
                unsignedWeight += weights[position];
            }

            rows.Add(new AlphabetRow(
                trainHashes[position],
                label,
                background,
                label >= 0 ? controlRoles.GetValueOrDefault(label, "") : "",
                letterKeys[position],
                letters.ShownByKey.GetValueOrDefault(letterKeys[position], "")));
        }

        // The total letter count adds the generic, caption and prefix counts; each share divides a
        // partial weight by the total weight, so 30 out of 120 gives 0.25.
        var summary = new AlphabetSummary(
            generic.LetterCount + captionCount + prefix,
            captionCount,
            prefix,
            generic.SplitKeyCount,
            kinds.Values.Count(kind => string.Equals(kind, "фоновая", StringComparison.Ordinal)),
            kinds.Values.Count(kind => string.Equals(kind, "без подписи", StringComparison.Ordinal)),
            labels.Count(label => label < 0),
            Share(treeWeight, weighted),
            Share(backgroundWeight, weighted),
            Share(unsignedWeight, weighted));
        return (new AlphabetTable(rows), summary);
    }

    /// <summary>
    /// Adds up event weight per application; for example, applications A, A, B with weights 2, 1, 5
    /// give A = 3 and B = 5.
    /// </summary>
    private static Dictionary<string, double> ApplicationWork(IReadOnlyList<string> applications, IReadOnlyList<double> weights)
    {
        var work = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var position = 0; position < applications.Count; position++)
        {
            work[applications[position]] = work.GetValueOrDefault(applications[position]) + weights[position];
        }

        return work;
    }

    private static async Task<IReadOnlyList<float[]>> VectorsAsync(
        IVectorStore store,
        IReadOnlyList<string> hashes,
        CancellationToken cancellationToken)
    {
        var found = await VectorReads.RequireAsync(store, hashes, cancellationToken);
        // Vectors come back in the order of the requested hashes, matching the lists passed to the
        // generic stage.
        return hashes.Select(hash => found[hash]).ToList();
    }

    /// <summary>
    /// With zero total weight, as for an empty training set, this returns 0 rather than the NaN
    /// that 0 / 0 would give.
    /// </summary>
    private static double Share(double part, double total) => total > 0 ? part / total : 0;

    // Caption letters first, then value-prefix letters for the events whose caption earned no
    // letter; both are allocated contiguously from the given first letter.
    private sealed class SignedEvents(
        string[] applications,
        string[] captionKeys,
        string[] captionsShown,
        string[] valueKeys,
        double[] weights,
        int minOccurrences)
    {
        /// <summary>
        /// A position joins the prefix pass only when Resolve finds no caption letter for its
        /// application and caption key. Prefix numbering starts at firstLetter plus the caption
        /// count. Both counts are returned, so the caller can place the next range and fill in the
        /// summary.
        /// </summary>
        public (KeyedLetters Letters, int CaptionCount, int PrefixCount) Letters(
            int firstLetter,
            CancellationToken cancellationToken)
        {
            var captions = LetterBuilders.BuildCaptionLetters(
                applications, captionKeys, weights, minOccurrences, firstLetter, captionsShown);
            var split = new List<int>();
            for (var position = 0; position < applications.Length; position++)
            {
                DistinctRows.CheckCancellation(position, cancellationToken);
                if (captions.Resolve(applications[position], captionKeys[position]) < 0)
                {
                    split.Add(position);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            var values = LetterBuilders.BuildPrefixLetters(
                split.Select(position => applications[position]).ToList(),
                split.Select(position => valueKeys[position]).ToList(),
                split.Select(position => weights[position]).ToList(),
                minOccurrences,
                firstLetter + captions.LettersByKey.Count);
            return (KeyedLetters.Merge(captions, values), captions.LettersByKey.Count, values.LettersByKey.Count);
        }

        public int LetterOf(KeyedLetters letters, int position)
        {
            var candidates = letters.Candidates(
                applications[position], captionKeys[position], "", valueKeys[position]);
            // The first candidate wins; with no candidate the method returns -1, the unlettered
            // marker the builder tests for.
            return candidates.Count > 0 ? candidates[0] : -1;
        }
    }
}
