using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Names the cluster-letters of the alphabet, keyed by <see cref="AlphabetRow.ClusterId"/>.
///
/// The noise cluster (-1) is not named here. Caption letters (<c>__c000</c>) get their name from
/// the caption they already carry. The remaining letters are named by a model, which sees the
/// events of the letter: a sample of its texts, what is clicked, where, and the role of the element.
///
/// Letters are grouped by the system that operates them, and each group is named against that
/// system, split into batches so that a wide system still fits a prompt. Names given in earlier
/// batches are passed on as taken. A batch that fails is skipped and counted.
///
/// A letter the model leaves unnamed, or names vaguely, is named by rule from its captions, or
/// from its role and places. Letters that end up with the same name are then told apart by rule,
/// and every name finally carries the label of its system.
/// </summary>
public static class ClusterNamer
{
    /// <summary>The noise cluster, which is not named here.</summary>
    private const int NoiseCluster = -1;

    /// <summary>
    /// Used in a batch label in place of an empty system name, so a failure message still names its
    /// group.
    /// </summary>
    private const string NoSystem = "<без системы>";

    /// <summary>Shown for a system that has no readable label.</summary>
    private const string UnknownSystem = "— неизвестна";

    /// <summary>
    /// Checked in this order; the first key whose value is a JSON object is unwrapped, and the rest
    /// are not looked at.
    /// </summary>
    private static readonly string[] AnswerKeys = ["names", "названия"];

    /// <summary>Names the cluster-letters by cluster id. Caption letters are named from their captions.</summary>
    public static Task<(IReadOnlyDictionary<int, string> Names, ClusterNamingSummary Summary)> NameAsync(
        AlphabetTable alphabet,
        TokenizedLog log,
        PreprocessedEvents events,
        EventKeyIndex keys,
        IReadOnlyList<Operation> operations,
        IChatClient chat,
        NamingSettings settings,
        CancellationToken cancellationToken) =>
        NameAsync(alphabet, log, events, keys, operations, chat, settings, cancellationToken, Task.Delay);

    /// <param name="delay">Waits between attempts; real waits in production, tests inject an instant one.</param>
    internal static async Task<(IReadOnlyDictionary<int, string> Names, ClusterNamingSummary Summary)> NameAsync(
        AlphabetTable alphabet,
        TokenizedLog log,
        PreprocessedEvents events,
        EventKeyIndex keys,
        IReadOnlyList<Operation> operations,
        IChatClient chat,
        NamingSettings settings,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        settings.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        var namingChat = new NamingChat(chat, delay);
        var template = NamingPrompts.Resolve(settings.PromptOverrides, "name_clusters", NamingPrompts.ClustersDefault);
        var captionLetters = CaptionLetters(alphabet);
        var letters = BuildLetters(alphabet, log, keys, operations, captionLetters, settings, cancellationToken);

        // Which system each letter operates is read from its events by rule; here each system
        // only gets a readable label.
        var (labels, systemFailures) = await SystemLabels.LabelAsync(
            letters.Select(letter => letter.System).Distinct(StringComparer.Ordinal).ToList(), events,
            namingChat, settings, cancellationToken);
        // A system the labeller returned nothing for keeps its raw name as its label.
        letters = letters.Select(letter => letter with
        {
            SystemLabel = labels.GetValueOrDefault(letter.System, letter.System),
        }).ToList();

        // Caption letters stay in letters for the final pass but are never sent to the model.
        var modelLetters = letters.Where(letter => !captionLetters.ContainsKey(letter.Key)).ToList();
        // Systems are named concurrently. Batches inside one system stay sequential, because each
        // batch is sent the names taken by the earlier ones.
        var batchesBySystem = await InOrderParallel.MapAsync(GroupBySystem(modelLetters), settings.ClusterConcurrency,
            (group, token) => NameSystemAsync(group.System, group.Letters, template, namingChat, settings, token),
            cancellationToken);

        var proposed = new Dictionary<string, string>(StringComparer.Ordinal);
        var failures = new List<string>(systemFailures);
        var batchFailures = 0;
        foreach (var (named, systemBatchFailures) in batchesBySystem)
        {
            foreach (var (key, name) in named)
            {
                // Systems partition the letters and each batch only accepts its own ids, so no key
                // is written twice here.
                proposed[key] = name;
            }

            batchFailures += systemBatchFailures.Count;
            failures.AddRange(systemBatchFailures);
        }

        // Checked again after the model calls, before the rule-based pass starts.
        cancellationToken.ThrowIfCancellationRequested();
        var captionFallbacks = 0;
        var vagueRejected = 0;
        // Ordered, so Disambiguate receives the names in the same cluster-id order as letters.
        var chosen = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var letter in letters)
        {
            if (captionLetters.TryGetValue(letter.Key, out var caption))
            {
                chosen[letter.Key] = CaptionLetterNames.Name(caption.LetterKey, caption.Caption);
                continue;
            }

            // A vague name is treated as no name at all, so the letter falls back to a rule-based one.
            var name = proposed.GetValueOrDefault(letter.Key, "");
            // The length check keeps missing names out of the vague count.
            if (name.Length > 0 && LetterNameRules.IsVague(name))
            {
                vagueRejected++;
                name = "";
            }

            if (name.Length == 0)
            {
                // Both branches count as a fallback, including the generic one that uses no
                // captions.
                var actions = LetterProfiles.HeavyEnough(letter.Actions, letter);
                // A letter's own caption role, when set, wins over the role read from its events.
                var role = letter.CaptionRole.Length > 0 ? letter.CaptionRole : letter.Role;
                name = actions.Count > 0
                    ? LetterNameRules.CaptionClusterName(role, actions)
                    : LetterNameRules.GenericClusterName(role, letter.Places, letter.Work);
                captionFallbacks++;
            }

            chosen[letter.Key] = name;
        }

        // Disambiguate only sees the model letters, yet refined is indexed by every key of chosen,
        // caption letters included. It must return all of them, or the indexer throws
        // KeyNotFoundException.
        var refined = LetterNameRules.Disambiguate(chosen, modelLetters);
        // Counts letters whose name was changed to tell them apart, not groups of duplicates.
        var duplicatesRefined = chosen.Count(pair => refined[pair.Key] != pair.Value);

        var names = new Dictionary<int, string>();
        foreach (var letter in letters)
        {
            // Keys were written from cluster ids with the invariant culture, so they parse back to
            // the same id.
            names[int.Parse(letter.Key, System.Globalization.CultureInfo.InvariantCulture)] =
                LetterNameRules.WithSystem(refined[letter.Key], letter.SystemLabel);
        }

        // Counted after the system label is added, so equal names in different systems count as
        // distinct.
        var summary = new ClusterNamingSummary(names.Count, names.Values.Distinct(StringComparer.Ordinal).Count(),
            captionFallbacks, captionLetters.Count, vagueRejected, duplicatesRefined, batchFailures,
            systemFailures.Count, failures);
        return (names, summary);
    }

    /// <summary>
    /// Groups the letters system by system, the system with most letters first. Inside a group the
    /// busiest letter leads.
    /// </summary>
    internal static IReadOnlyList<(string System, IReadOnlyList<LetterForNaming> Letters)> GroupBySystem(
        IReadOnlyList<LetterForNaming> letters)
    {
        // Keeps the order in which systems are first seen; the sort below relies on it for ties.
        var bySystem = new OrderedDictionary<string, List<LetterForNaming>>(StringComparer.Ordinal);
        foreach (var letter in letters)
        {
            if (!bySystem.TryGetValue(letter.System, out var group))
            {
                group = [];
                bySystem.Add(letter.System, group);
            }

            group.Add(letter);
        }

        return bySystem
            .Select(pair => (System: pair.Key, Letters: (IReadOnlyList<LetterForNaming>)pair.Value
                .OrderByDescending(letter => letter.Work)
                .ThenBy(letter => letter.Key, StringComparer.Ordinal)
                .ToList()))
            .OrderByDescending(group => group.Letters.Count)
            .ToList();
    }

    /// <summary>
    /// Pulls the names out of a model answer: a JSON object of cluster key → name, possibly
    /// wrapped under a names key, with any keys that belong to no cluster of the batch ignored.
    /// Returning an empty map instead of throwing leaves those letters to the rule-based fallback.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> NamesFromResponse(
        ModelValue payload, IReadOnlySet<string> allowedIds)
    {
        // An answer that is not a JSON object, such as an array or a bare string, yields no names.
        if (!payload.TryGetObject(out var map))
        {
            return new Dictionary<string, string>();
        }

        foreach (var wrapperKey in AnswerKeys)
        {
            // A wrapper key whose value is not an object leaves the top-level map in use.
            if (map.TryGetValue(wrapperKey, out var inner) && inner.TryGetObject(out var innerMap))
            {
                map = innerMap;
                break;
            }
        }

        var names = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, value) in map)
        {
            // Ids outside the batch are dropped, so a batch can never rename letters of another
            // batch. Non-string values are skipped.
            if (!allowedIds.Contains(id) || !value.TryGetString(out var name))
            {
                continue;
            }

            name = name.Trim();
            // Blank names are left out, so those letters fall back to rule-based names.
            if (name.Length > 0)
            {
                names[id] = name;
            }
        }

        return names;
    }

    /// <summary>cluster_id → (letter, caption) for the letters that already carry a caption.</summary>
    private static Dictionary<string, (string LetterKey, string Caption)> CaptionLetters(AlphabetTable alphabet)
    {
        var letters = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        foreach (var row in alphabet.Rows.Where(row => LetterKeyParts.IsCaptionLetterKey(row.LetterKey)))
        {
            // If several caption rows share a cluster id, the last one wins.
            letters[row.ClusterId.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                (row.LetterKey, row.LetterCaption);
        }

        return letters;
    }

    /// <summary>
    /// Collects, for every letter that an operation uses or that carries a caption, what the model
    /// reads about it: its samples, caption, role and place profiles and its application. The
    /// noise cluster is skipped. Weights are how many operation rows carry an event.
    /// </summary>
    private static List<LetterForNaming> BuildLetters(
        AlphabetTable alphabet,
        TokenizedLog log,
        EventKeyIndex keys,
        IReadOnlyList<Operation> operations,
        IReadOnlyDictionary<string, (string LetterKey, string Caption)> captionLetters,
        NamingSettings settings,
        CancellationToken cancellationToken)
    {
        var vocabulary = log.Vocabulary;
        var textByHash = new Dictionary<string, string>(StringComparer.Ordinal);
        // UniqueHash and EventText are read as parallel lists; a repeated hash keeps its last
        // text.
        for (var i = 0; i < vocabulary.UniqueHash.Count; i++)
        {
            textByHash[vocabulary.UniqueHash[i]] = vocabulary.EventText[i];
        }

        var occurrences = OccurrenceCounts.ByHash(log, cancellationToken);
        var usedClusters = operations.SelectMany(operation => operation.Sequence).ToHashSet();

        // Sorted by cluster id, so letters and the final names come out in ascending id order.
        var byCluster = new SortedDictionary<int, List<AlphabetRow>>();
        foreach (var row in alphabet.Rows)
        {
            if (!byCluster.TryGetValue(row.ClusterId, out var rows))
            {
                byCluster[row.ClusterId] = rows = [];
            }

            rows.Add(row);
        }

        var letters = new List<LetterForNaming>();
        foreach (var (clusterId, rows) in byCluster)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = clusterId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only letters used by some operation, or carrying a caption, are named.
            if (clusterId == NoiseCluster ||
                !(usedClusters.Contains(clusterId) || captionLetters.ContainsKey(key)))
            {
                continue;
            }

            var hashes = rows.Select(row => row.UniqueHash).ToList();
            // Every row hash must be in the vocabulary, or this lookup throws.
            var texts = hashes.Select(hash => textByHash[hash]).ToList();
            var counts = hashes.Select(hash => OccurrencesOf(occurrences, hash)).ToList();
            // Each event weighs at least 1, so counts 3, missing and 1 give a work of 5, never 0.
            var work = counts.Sum();

            // The role profile only counts the events whose signature is a label.
            var captions = LetterProfiles.CaptionProfile(texts, counts, LetterProfiles.CaptionsShown);
            var labelTexts = new List<string>();
            var labelCounts = new List<int>();
            for (var i = 0; i < hashes.Count; i++)
            {
                if (keys.SignatureIsLabel(hashes[i]))
                {
                    labelTexts.Add(texts[i]);
                    labelCounts.Add(counts[i]);
                }
            }

            var roleCaptions = LetterProfiles.CaptionProfile(labelTexts, labelCounts, LetterProfiles.CaptionsShown);

            // Weight looked up, not searched for: the same text can sit under several hashes.
            var weightOfText = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < texts.Count; i++)
            {
                // When a text repeats, its last count wins. The same text with counts 4 then 2
                // gets weight 2.
                weightOfText[texts[i]] = counts[i];
            }

            var samples = LetterSamples.DiverseSamples(texts, settings.SamplesPerCluster, counts)
                .Select(text => (Text: text, Count: weightOfText.GetValueOrDefault(text, 1)))
                .ToList();

            var placeCaptions = LetterProfiles.PlaceProfile(hashes, counts, keys.PlaceCaption, work, 5);
            // Falls back to all captions when no event of the letter has a label signature.
            var role = LetterProfiles.DominantRole(texts, counts, roleCaptions.Count > 0 ? roleCaptions : captions);

            // The system of a letter is read from the application signature of its rows.
            var applicationLabel = LetterProfiles.ApplicationLabel(hashes, textByHash);

            letters.Add(new LetterForNaming(key, applicationLabel, Applications.ApplicationOf(applicationLabel), rows[0].LetterRole, work,
                samples, captions, roleCaptions, placeCaptions, role, ""));
        }

        return letters;
    }

    /// <summary>How many operation rows carry an event, never below 1.</summary>
    private static int OccurrencesOf(IReadOnlyDictionary<string, int> occurrences, string eventHash)
    {
        var count = occurrences.GetValueOrDefault(eventHash);
        // The floor keeps a missing or zero count from making an event weightless.
        return count > 0 ? count : 1;
    }

    /// <summary>
    /// Names every letter of one system, batch by batch; names given so far are passed on as
    /// taken. A batch that fails is skipped and its failure recorded, so one failing batch never
    /// fails the whole naming round.
    /// </summary>
    private static async Task<(IReadOnlyList<KeyValuePair<string, string>> Named, IReadOnlyList<string> Failures)> NameSystemAsync(
        string system,
        IReadOnlyList<LetterForNaming> group,
        string template,
        NamingChat chat,
        NamingSettings settings,
        CancellationToken cancellationToken)
    {
        var named = new List<KeyValuePair<string, string>>();
        var taken = new List<string>();
        var failures = new List<string>();

        // A batch size of zero would never advance start.
        for (var start = 0; start < group.Count; start += settings.ClusterBatchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = group.Skip(start).Take(settings.ClusterBatchSize).ToList();
            var allowedIds = batch.Select(letter => letter.Key).ToHashSet(StringComparer.Ordinal);
            // One-based: start 40 with a batch size of 20 is batch 3.
            var batchNumber = start / settings.ClusterBatchSize + 1;
            var batchNumberText = batchNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var label = (system.Length > 0 ? system : NoSystem) + " batch " + batchNumberText;
            IReadOnlyDictionary<string, string> names;
            try
            {
                // Taken names only come from earlier batches of this system, and are capped.
                var prompt = BuildPrompt(template, batch, system, taken, settings.ClusterTakenNamesCap);
                names = await chat.CompleteJsonAsync(prompt, settings.MaxAttempts, label,
                    parsed => NamesFromResponse(parsed, allowedIds), cancellationToken);
            }
            catch (Exception exception) when (exception is NamingFailedException or FormatException)
            {
                failures.Add(NamingFailedException.Describe(exception, label));
                continue;
            }

            foreach (var (key, name) in names)
            {
                named.Add(KeyValuePair.Create(key, name));
                // Names later rejected as vague are still passed on as taken.
                taken.Add(name);
            }
        }

        return (named, failures);
    }

    /// <summary>
    /// What the model sees for a batch of letters of one system. The system is shown by its
    /// label, else by its raw name, else by the unknown marker.
    /// </summary>
    private static string BuildPrompt(
        string template,
        IReadOnlyList<LetterForNaming> batch,
        string system,
        IReadOnlyList<string> taken,
        int takenNamesCap)
    {
        // All letters of a batch share one system, so the first letter's label stands for the
        // batch.
        var systemLabel = batch.Count > 0 ? batch[0].SystemLabel : "";
        if (systemLabel.Length == 0)
        {
            systemLabel = system;
        }

        return PromptFormatting.Render(template, new Dictionary<string, string>
        {
            ["clusters"] = string.Join("\n\n", batch.Select(LetterBlock)),
            ["system"] = systemLabel.Length > 0 ? systemLabel : UnknownSystem,
            ["taken"] = BatchNaming.TakenNamesBlock(taken, takenNamesCap),
        });
    }

    /// <summary>
    /// One letter of the batch as the model sees it: counts with percentages, what is
    /// clicked, where, the element role, and the sample events.
    ///
    /// The where line is only shown when there is no main-click line.
    /// </summary>
    private static string LetterBlock(LetterForNaming letter)
    {
        // The guard keeps the ratios finite; a weight of 3 out of a work of 12 renders as
        // Percent(0.25) followed by "(3)".
        var divisor = Math.Max(letter.Work, 1);
        string Ratio(int weight) =>
            $"{PromptFormatting.Percent((double)weight / divisor)} ({weight.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
        string Row((string Text, int Count) pair) =>
            $"«{pair.Text}» — {Ratio(pair.Count)}";

        // The element role is told to the model as what was clicked on; empty when unknown.
        var role = letter.Role.Length > 0
            ? $"По чему кликнули: {letter.Role}. " +
              "Что именно нажали, в записи НЕ сказано — назови роль элемента и место, где это происходит, " +
              "и не выдавай место за нажатый объект.\n"
            : "";

        var mainTexts = LetterProfiles.HeavyEnough(letter.Captions, letter);
        var mainClick = mainTexts.Count == 0 ? ""
            : $"Что нажимают: {string.Join(", ", mainTexts.Select(Row))}\n";

        var places = string.Join(", ", letter.Places.Select(Row));
        var whereLine = places.Length > 0 && mainTexts.Count == 0 ? $"Где нажимают: {places}\n" : "";

        var samples = string.Join("\n", letter.Samples.Select(sample =>
            $"- x{sample.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
            $"({PromptFormatting.Percent((double)sample.Count / divisor)}) {sample.Text}"));

        return $"### Кластер {letter.Key}\n" +
               $"Событий {letter.Work.ToString(System.Globalization.CultureInfo.InvariantCulture)}.\n" +
               $"{mainClick}{whereLine}{role}" +
               $"События:\n{samples}";
    }
}
