using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Processes;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>
/// Shapes one training session's analysis into the explorer's JSON rows: each letter with its representative texts, each operation and process with its
/// transparency-weighted automation score, the discovered themes, and the operation Gantt timings.
/// </summary>
internal static class TrainingRowsBuilder
{
    // The letter noise cluster (never profiled into a letter).
    private const int Noise = -1;

    // How many representative texts to carry per letter.
    private const int SampleSize = 5;

    /// <summary>
    /// Shapes one training session's analysis into the explorer's JSON rows.
    /// </summary>
    /// <param name="results">The training goal's results.</param>
    /// <returns>The explorer rows showing one session's analysis.</returns>
    public static TrainingRows Build(TrainingStageResults results)
    {
        IReadOnlyDictionary<long, bool[]> speakingByTrace = SpeakingEvents.ByTrace(results.Log, results.Alphabet);
        // Transparency is computed once per operation and shared, so operation, process and theme
        // scores all use the same per-operation fractions.
        IReadOnlyDictionary<int, double> transparency = OperationTransparency(results.Operations, speakingByTrace);
        IReadOnlyList<DiscoveredProcess> processes = results.Catalog.Processes;
        IReadOnlyList<DiscoveredTheme> themes = results.Catalog.Themes;
        return new TrainingRows(
            LetterRows(results.Log, results.Alphabet, results.LetterNames),
            LetterTexts(results.Log, results.Alphabet),
            OperationRows(results.Operations, results.OperationNames, results.Time.ByOperation, transparency),
            ProcessRows(processes, results.ProcessNames, transparency),
            ThemeRows(themes, results.ThemeNames, transparency),
            ThemeOccurrences(themes),
            TraceRows.TraceTimes(results.Time.Traces),
            TraceRows.TraceOperations(results.Time.OccurrencesByTrace.Select(entry => (entry.Key, entry.Value)).ToList()),
            EpisodeOccurrences(processes));
    }

    /// <summary>
    /// Shapes each letter's members for the explorer: its vocabulary occurrences, representative texts, readable name, and mute flag.
    /// </summary>
    /// <param name="log">The training analysis's tokenized log.</param>
    /// <param name="alphabet">The trained event alphabet.</param>
    /// <param name="names">The distilled letter names, if distillation ran.</param>
    /// <returns>The letters, in letter-id order.</returns>
    internal static IReadOnlyList<LetterRow> LetterRows(
        TokenizedLog log,
        AlphabetTable alphabet,
        IReadOnlyDictionary<int, string> names)
    {
        // The occurrence counts are computed here and again in LetterTexts, so each method also
        // works when called on its own.
        IReadOnlyDictionary<string, int> occurrences = OccurrenceCounts.ByHash(log, CancellationToken.None);
        Dictionary<string, string> textByHash = TextByHash(log.Vocabulary);
        return LettersInOrder(alphabet).Select(letter =>
        {
            // The first five members are taken before those without vocabulary text are dropped,
            // so a letter can show fewer than five texts even when later members have text.
            IReadOnlyList<string> texts = letter.Members
                .Take(SampleSize)
                .Where(row => textByHash.ContainsKey(row.UniqueHash))
                .Select(row => textByHash[row.UniqueHash])
                .ToList();
            // Members is never empty, because LettersInOrder creates a group only when it adds a
            // row. The mute flag and role come from the first member in alphabet row order.
            AlphabetRow lead = letter.Members[0];
            return new LetterRow(
                letter.ClusterId,
                letter.Members.Sum(row => occurrences.GetValueOrDefault(row.UniqueHash)),
                letter.Members.Count,
                texts,
                names.TryGetValue(letter.ClusterId, out string? name) ? name : null,
                lead.IsMute,
                lead.LetterRole);
        }).ToList();
    }

    /// <summary>
    /// Each letter's distinct representative texts in full, ordered by how often each recurs in the log, so the explorer can search the whole letter
    /// vocabulary rather than only its sampled representatives.
    /// </summary>
    /// <param name="log">The training analysis's tokenized log.</param>
    /// <param name="alphabet">The trained event alphabet.</param>
    /// <returns>Each letter's texts, in letter-id order.</returns>
    internal static IReadOnlyList<LetterTextsRow> LetterTexts(TokenizedLog log, AlphabetTable alphabet)
    {
        IReadOnlyDictionary<string, int> occurrences = OccurrenceCounts.ByHash(log, CancellationToken.None);
        Dictionary<string, string> textByHash = TextByHash(log.Vocabulary);
        return LettersInOrder(alphabet).Select(letter => new LetterTextsRow(
            letter.ClusterId,
            letter.Members
                .Where(row => textByHash.ContainsKey(row.UniqueHash))
                .Select(row => (Text: textByHash[row.UniqueHash], Frequency: occurrences.GetValueOrDefault(row.UniqueHash)))
                .OrderByDescending(text => text.Frequency)
                .ToList())).ToList();
    }

    /// <summary>
    /// Each operation's transparent fraction of time: the share of its occurrence seconds that fall while the person is speaking.
    /// </summary>
    /// <param name="operations">The discovered operations.</param>
    /// <param name="speakingByTrace">Each trace's per-event speaking flags, if speech events were recognized.</param>
    /// <returns>Each operation's transparent share in [0, 1], keyed by operation id.</returns>
    internal static IReadOnlyDictionary<int, double> OperationTransparency(
        IReadOnlyList<Operations.Operation> operations,
        IReadOnlyDictionary<long, bool[]>? speakingByTrace)
    {
        // Every operation in the list gets an entry, which OperationRows depends on when it
        // indexes by operation id.
        Dictionary<int, double> transparency = [];
        foreach (Operations.Operation operation in operations)
        {
            // With no speaking flags every operation counts as fully transparent (1), so its
            // automation score then rests on its timing alone.
            transparency[operation.LocalId] = speakingByTrace is null
                ? 1
                : AutomationPotential.WindowTransparency(operation.WindowsByTrace, speakingByTrace);
        }

        return transparency;
    }

    /// <summary>
    /// Shapes each operation's support, total duration, transparency, and automation score for the explorer.
    /// </summary>
    /// <param name="operations">The discovered operations.</param>
    /// <param name="names">The distilled operation names, if distillation ran.</param>
    /// <param name="timeByOperation">The Gantt timings keyed by operation id.</param>
    /// <param name="transparency">Each operation's transparent fraction of time, keyed by operation id.</param>
    /// <returns>The operation rows.</returns>
    internal static IReadOnlyList<OperationRow> OperationRows(
        IReadOnlyList<Operations.Operation> operations,
        IReadOnlyDictionary<int, string> names,
        IReadOnlyDictionary<int, Time.OperationTime> timeByOperation,
        IReadOnlyDictionary<int, double> transparency)
    {
        Dictionary<int, double> transparentByOperation = [];
        foreach (Operations.Operation operation in operations)
        {
            // Transparent seconds are total time times the transparent share; for example 600 s at
            // 0.25 gives 150 s. The indexer relies on the transparency map holding every operation
            // id, which OperationTransparency provides when both take the same operation list.
            transparentByOperation[operation.LocalId] = TimeOf(operation.LocalId).Total * transparency[operation.LocalId];
        }

        // Each score is taken against the largest transparent total among operations only, so
        // operation scores are relative to each other and not to processes or themes. An empty
        // list gives a maximum of 0.
        double maxTransparent = transparentByOperation.Count > 0 ? transparentByOperation.Values.Max() : 0;
        return operations.Select(operation =>
        {
            Time.OperationTime time = TimeOf(operation.LocalId);
            return new OperationRow(
                operation.LocalId,
                operation.Department,
                operation.Support,
                operation.SupportRatio,
                operation.Length,
                operation.Sequence,
                names.TryGetValue(operation.LocalId, out string? name) ? name : null,
                null,
                operation.Variants,
                operation.VariantSequences,
                operation.RepetitionMax,
                operation.RepetitionTotal,
                time.Average,
                time.Total,
                time.Count,
                AutomationPotential.Score(transparentByOperation[operation.LocalId], maxTransparent),
                operation.TraceIds);
        }).ToList();

        // An operation without timings counts as zero time.
        Time.OperationTime TimeOf(int operationId)
        {
            // The zero timing also makes the operation's transparent seconds zero, so its score is
            // based on 0.
            return timeByOperation.TryGetValue(operationId, out Time.OperationTime found)
                ? found
                : new Time.OperationTime(0, 0, 0);
        }
    }

    /// <summary>
    /// Shapes each process's support, coherence, automation score, and variant contexts for the explorer.
    /// </summary>
    /// <param name="processes">The discovered processes.</param>
    /// <param name="names">The distilled process names, if distillation ran.</param>
    /// <param name="transparency">Each operation's transparent fraction of time, keyed by operation id.</param>
    /// <returns>The process rows.</returns>
    internal static IReadOnlyList<ProcessRow> ProcessRows(
        IReadOnlyList<DiscoveredProcess> processes,
        IReadOnlyDictionary<int, string> names,
        IReadOnlyDictionary<int, double> transparency)
    {
        Dictionary<int, double> transparentByProcess = [];
        foreach (DiscoveredProcess process in processes)
        {
            // Unlike OperationRows, operations missing from the transparency map add zero here.
            // For example, (op 3, 100 s) at 0.5 plus (op 7, 40 s) at 1.0 gives 90 s.
            transparentByProcess[process.LocalId] = TransparentSeconds(process.SecondsByOperation, transparency);
        }

        // Processes are scored against the largest process total, independently of the operation
        // and theme scales.
        double maxTransparent = transparentByProcess.Count > 0 ? transparentByProcess.Values.Max() : 0;
        return processes.Select(process => new ProcessRow(
            process.LocalId,
            names.TryGetValue(process.LocalId, out string? name) ? name : null,
            process.Support,
            process.TraceIds.Distinct().Count(),
            process.Coherence,
            process.AverageLength,
            process.CoreSize,
            process.Flow,
            process.ObjectType,
            AutomationPotential.Score(transparentByProcess[process.LocalId], maxTransparent),
            process.Examples,
            process.VariantSequences,
            process.ThemeLocalId)).ToList();
    }

    /// <summary>
    /// Shapes each theme's support, coherence, automation score, and top operations for the explorer.
    /// </summary>
    /// <param name="themes">The discovered themes.</param>
    /// <param name="names">The distilled theme names, if distillation ran.</param>
    /// <param name="transparency">Each operation's transparent fraction of time, keyed by operation id.</param>
    /// <returns>The theme rows.</returns>
    internal static IReadOnlyList<ThemeRow> ThemeRows(
        IReadOnlyList<DiscoveredTheme> themes,
        IReadOnlyDictionary<int, string> names,
        IReadOnlyDictionary<int, double> transparency)
    {
        Dictionary<int, double> transparentByTheme = [];
        foreach (DiscoveredTheme theme in themes)
        {
            transparentByTheme[theme.LocalId] = TransparentSeconds(theme.SecondsByOperation, transparency);
        }

        // Themes are scored against the largest theme total, independently of the operation and
        // process scales.
        double maxTransparent = transparentByTheme.Count > 0 ? transparentByTheme.Values.Max() : 0;
        return themes.Select(theme => new ThemeRow(
            theme.LocalId,
            names.TryGetValue(theme.LocalId, out string? name) ? name : null,
            theme.ProcessLocalIds,
            theme.Support,
            theme.DistinctDays,
            theme.Coherence,
            theme.ObjectType,
            theme.TotalDurationSeconds,
            AutomationPotential.Score(transparentByTheme[theme.LocalId], maxTransparent),
            theme.TopOperations)).ToList();
    }

    /// <summary>
    /// Flattens each discovered theme's timed occurrences — the fuller episode set behind the theme's Gantt and heatmap.
    /// </summary>
    /// <param name="themes">The discovered themes.</param>
    /// <returns>One row per (theme, occurrence) pair; empty when no theme carries occurrences.</returns>
    internal static IReadOnlyList<ThemeOccurrenceRow> ThemeOccurrences(IReadOnlyList<DiscoveredTheme> themes)
    {
        // Rows come in theme order and then in each theme's occurrence order. A theme with no
        // occurrences adds no rows.
        return themes.SelectMany(theme => theme.Occurrences.Select(occurrence => new ThemeOccurrenceRow(
            theme.LocalId,
            occurrence.TraceId,
            occurrence.StartEpoch,
            occurrence.EndEpoch))).ToList();
    }

    /// <summary>
    /// Flattens each discovered process's timed occurrences — the fuller episode set behind the process's Gantt and heatmap, complementing the
    /// discovered-time representative examples.
    /// </summary>
    /// <param name="processes">The discovered processes.</param>
    /// <returns>One row per (process, occurrence) pair; empty when no process carries occurrences.</returns>
    internal static IReadOnlyList<EpisodeOccurrenceRow> EpisodeOccurrences(IReadOnlyList<DiscoveredProcess> processes)
    {
        // Rows come in process order and then in each process's occurrence order. A process with
        // no occurrences adds no rows.
        return processes.SelectMany(process => process.Occurrences.Select(occurrence => new EpisodeOccurrenceRow(
            process.LocalId,
            occurrence.TraceId,
            occurrence.StartEpoch,
            occurrence.EndEpoch))).ToList();
    }

    /// <summary>
    /// Seconds weighted by each operation's transparent share of time.
    /// </summary>
    /// <param name="secondsByOperation">Occurrence seconds per operation.</param>
    /// <param name="transparency">Each operation's transparent fraction, keyed by operation id.</param>
    /// <returns>The transparent seconds total.</returns>
    private static double TransparentSeconds(
        IReadOnlyList<(int OperationId, double Seconds)> secondsByOperation,
        IReadOnlyDictionary<int, double> transparency)
    {
        return CompensatedSum.Of(secondsByOperation.Select(entry =>
            entry.Seconds * transparency.GetValueOrDefault(entry.OperationId)));
    }

    /// <summary>
    /// The regular letters (not the noise cluster), ascending by letter id with their member rows.
    /// </summary>
    /// <param name="alphabet">The trained event alphabet.</param>
    /// <returns>The letter id paired with its member rows.</returns>
    private static IEnumerable<(int ClusterId, List<AlphabetRow> Members)> LettersInOrder(AlphabetTable alphabet)
    {
        Dictionary<int, List<AlphabetRow>> byLetter = [];
        foreach (AlphabetRow row in alphabet.Rows)
        {
            // Noise rows never form a letter, so they appear in neither the letter rows nor the
            // letter texts.
            if (row.ClusterId == Noise)
            {
                continue;
            }

            // A group is created only together with its first row, so no letter is ever empty.
            if (!byLetter.TryGetValue(row.ClusterId, out List<AlphabetRow>? members))
            {
                members = [];
                byLetter.Add(row.ClusterId, members);
            }

            members.Add(row);
        }

        // The dictionary's enumeration order is not guaranteed, so the ascending letter id gives a
        // stable row order.
        return byLetter
            .OrderBy(entry => entry.Key)
            .Select(entry => (entry.Key, entry.Value));
    }

    /// <summary>
    /// Each vocabulary member's display text by unique hash, the alphabet's bridge back to the events tab's text.
    /// </summary>
    /// <param name="vocabulary">The encoded vocabulary.</param>
    /// <returns>The display text keyed by hash.</returns>
    private static Dictionary<string, string> TextByHash(Preprocessing.Vocabulary vocabulary)
    {
        // Hashes are compared ordinally. A repeated hash keeps the text of its last vocabulary
        // member.
        Dictionary<string, string> textByHash = new(StringComparer.Ordinal);
        for (int member = 0; member < vocabulary.UniqueHash.Count; member++)
        {
            textByHash[vocabulary.UniqueHash[member]] = vocabulary.EventText[member];
        }

        return textByHash;
    }
}
