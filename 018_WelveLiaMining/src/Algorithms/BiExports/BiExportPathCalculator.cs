/*
 * Turns an event log into one status sequence per case and groups identical sequences into ranked
 * timelines. Each distinct status gets one character, and each case's events, ordered by DateFrom,
 * become a string of those characters. Cases with the same string share one timeline id. Timelines
 * are ranked by descending case count, and the most typical sequence, if one qualifies, flags its
 * cases as algorithmic.
 */
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

/// <summary>
/// Калькулятор путей кейсов для экспорта в BI-аналитику.
/// </summary>
internal static class BiExportPathCalculator
{
    private const string PathSeparator = " -> ";
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    /// <summary>
    /// A candidate sequence must occur in strictly more than this many cases, so exactly 10 cases
    /// is not enough.
    /// </summary>
    private const int AlgorithmicPathMinCases = 10;

    /// <summary>
    /// Построить пути кейсов и таймлайны.
    /// </summary>
    /// <param name="events">
    /// Набор событий журнала
    /// </param>
    /// <returns>
    /// Расчёт путей
    /// </returns>
    public static BiExportPaths Calculate(IReadOnlyList<BiExportEventRow> events)
    {
        // Symbols follow the order in which statuses first appear: the first is 'A', the second
        // 'B', and from the 27th on the character is 0x30A0 plus the index.
        var symbolByStatus = BuildSymbols(events);
        var statusBySymbol = symbolByStatus.ToDictionary(pair => pair.Value, pair => pair.Key);
        var paths = events
            .GroupBy(row => row.CaseId, StringComparer.Ordinal)
            .Select(group => new CasePath(group.Key, BuildWord(group, symbolByStatus)))
            .ToList();
        var timelines = new List<BiExportTimeline>();
        var timelineByCase = new Dictionary<string, Guid>(StringComparer.Ordinal);

        foreach (var pathGroup in paths
                     .GroupBy(item => item.Word, StringComparer.Ordinal)
                     .OrderByDescending(group => group.Count()))
        {
            // A new Guid is made on every call, so timeline ids differ between runs even for the
            // same log.
            var timelineId = Guid.NewGuid();

            foreach (var item in pathGroup)
            {
                timelineByCase[item.CaseId] = timelineId;
            }

            var casesCount = pathGroup.Count();
            // The rank is read before the add, so ranks start at 1. The share is rounded to one
            // decimal: 3 of 8 cases gives 37.5.
            timelines.Add(new BiExportTimeline(
                timelineId,
                timelines.Count + 1,
                string.Join(PathSeparator, pathGroup.Key.Select(symbol => statusBySymbol[symbol])),
                casesCount,
                Math.Round((double)casesCount / paths.Count * 100, 1)));
        }

        var algorithmicPath = FindAlgorithmicPath(paths.Select(item => item.Word).ToList());

        // The second flag is a constant false. The timelineByCase lookup always succeeds because
        // every case path lands in exactly one word group.
        return new BiExportPaths(
            paths.Select(item => new BiExportCaseMetric(
                item.CaseId,
                item.Word.Equals(algorithmicPath, StringComparison.Ordinal),
                false,
                timelineByCase[item.CaseId])).ToList(),
            timelines);
    }

    private static Dictionary<string, char> BuildSymbols(IReadOnlyList<BiExportEventRow> events)
    {
        var distinctStatuses = events
            .Select(row => row.StatusName)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var dictionary = new Dictionary<string, char>(StringComparer.Ordinal);

        for (var index = 0; index < distinctStatuses.Count; index++)
        {
            dictionary.Add(distinctStatuses[index], index < Alphabet.Length ? Alphabet[index] : (char)(0x30A0 + index));
        }

        return dictionary;
    }

    private static string BuildWord(IEnumerable<BiExportEventRow> caseEvents, IReadOnlyDictionary<string, char> symbolByStatus)
    {
        var word = new System.Text.StringBuilder();

        // OrderBy is stable, so events with equal DateFrom keep their input order in the word.
        foreach (var row in caseEvents.OrderBy(row => row.DateFrom))
        {
            word.Append(symbolByStatus[row.StatusName]);
        }

        return word.ToString();
    }

    private static string FindAlgorithmicPath(IReadOnlyList<string> words)
    {
        var nonEmptyWords = words.Where(word => word.Length > 0).ToList();

        if (nonEmptyWords.Count == 0)
        {
            return string.Empty;
        }

        // When counts tie, the group met first wins, because OrderByDescending is stable.
        var topStart = nonEmptyWords.GroupBy(word => word[0]).OrderByDescending(group => group.Count()).First().Key;
        var topFinish = nonEmptyWords.GroupBy(word => word[^1]).OrderByDescending(group => group.Count()).First().Key;
        // A word qualifies only if it has no repeated status, e.g. "ABC" but not "ABA".
        var candidates = nonEmptyWords
            .Where(word => word[0] == topStart &&
                           word[^1] == topFinish &&
                           word.Length == word.Distinct().Count())
            .GroupBy(word => word, StringComparer.Ordinal)
            .ToList();
        var popularCandidates = candidates.Where(group => group.Count() > AlgorithmicPathMinCases).ToList();

        if (popularCandidates.Count == 0)
        {
            return string.Empty;
        }

        // This is integer division: popular lengths 3 and 4 give 3. The final pick then scans all
        // candidates, not only popular ones.
        var averageLength = popularCandidates.Sum(group => group.Key.Length) / popularCandidates.Count;

        return candidates
            .Where(group => group.Key.Length >= averageLength)
            .OrderByDescending(group => group.Count())
            .First()
            .Key;
    }

    private sealed record CasePath(string CaseId, string Word);
}
