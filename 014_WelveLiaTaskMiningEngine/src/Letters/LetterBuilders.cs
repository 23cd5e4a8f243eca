/*
 * Turns parallel lists of application names, letter keys and weights into letter keys built from
 * captions. Each public builder reads only as many rows as the shortest list holds and skips rows
 * with an empty application or key. It then sums weights per (application, key) pair in first-seen
 * order. Keys are joined with the U+001F separator and begin with a kind mark: "~" for generic
 * keys, "#" for numbered-variant groups, "=" for exact captions and LetterKeyParts.Prefix for
 * leading-word labels. The two caption builders hand their surviving keys to Numbered, which gives
 * them consecutive letters. FitsAsLabel, LabelText and the regexes decide which leading words may
 * serve as a label.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Letters;

/// <summary>
/// Stateless: every method works only on its arguments and the static read-only patterns and
/// constants below.
/// </summary>
public static class LetterBuilders
{
    const RegexOptions Options = RegexOptions.CultureInvariant;
    /// <summary>
    /// Without ECMAScript mode, \d matches any Unicode decimal digit, not only ASCII ones.
    /// </summary>
    static readonly Regex HasDigit = new(@"\d", Options);
    /// <summary>
    /// A word counts as a value when it holds a digit or an angle-bracketed run of uppercase ASCII
    /// letters.
    /// </summary>
    static readonly Regex ValueWord = new(@"\d|<[A-Z]+>", Options);
    static readonly Regex Letter = new(@"[A-Za-zА-Яа-яЁё]", Options);
    /// <summary>
    /// Matches whitespace and then one of the listed short words at the very end of the text,
    /// ignoring case.
    /// </summary>
    static readonly Regex TrailingPreposition = new(
        @"\s+(?:на|в|во|от|по|с|со|к|для|из|за|до|о|об|при|у)$", RegexOptions.IgnoreCase | Options);
    /// <summary>
    /// Any ! or ?, or a period followed by whitespace and a capital, marks text as a sentence
    /// rather than a label.
    /// </summary>
    static readonly Regex SentenceEnd = new(@"[!?]|\.\s+[A-ZА-ЯЁ]", Options);
    /// <summary>
    /// These are trimmed before the trailing word is removed; the narrower set on the next line is
    /// trimmed after it.
    /// </summary>
    static readonly char[] LabelTailCharacters = [' ', ':', ';', ',', '.', '-', '—', '–', '«', '"', '\'', '('];
    static readonly char[] LabelEndCharacters = [' ', ':', ';', ',', '.', '-', '—', '–'];
    /// <summary>
    /// Trimmed from the end of a numbered group's display text once its number parts are removed.
    /// </summary>
    static readonly char[] NumberedTailCharacters = [' ', '+', '-', '№', '#'];
    static readonly string[] OpeningQuotes = ["«", "\"", "„", "“"];

    /// <summary>
    /// A numbered group needs at least this many distinct exact keys before it is merged into one
    /// "#" key.
    /// </summary>
    internal const int NumberedMinVariants = 4;
    /// <summary>
    /// This is the longest prefix tried, in words, and a prefix always leaves at least one word
    /// after it.
    /// </summary>
    internal const int PrefixMaxWords = 4;
    /// <summary>
    /// A prefix followed by more than this many distinct next words counts as open.
    /// </summary>
    internal const int OpenContinuations = 8;
    internal const int LabelMinLetters = 4;
    /// <summary>
    /// All-uppercase labels with this many letters or fewer are rejected.
    /// </summary>
    const int ShortAbbreviationLetters = 5;

    /// <summary>Generic keys: a key seen often enough keeps its place, any other
    /// asks for its element in any place, and such a placeless key is kept only
    /// while its total weight reaches the minimum.</summary>
    public static IReadOnlyList<string> BuildGenericLetterKeys(
        IReadOnlyList<string> applications, IReadOnlyList<string> keys,
        IReadOnlyList<double> weights, int minOccurrences)
    {
        // The returned list has exactly this many entries, one per row, so callers can index it
        // alongside their inputs.
        var count = Math.Min(Math.Min(applications.Count, keys.Count), weights.Count);
        var whole = new OrderedDictionary<(string, string), double>();
        for (var index = 0; index < count; index++)
        {
            if (keys[index].Length > 0 && applications[index].Length > 0)
            {
                Add(whole, (applications[index], keys[index]), weights[index]);
            }
        }

        var kept = new Dictionary<(string, string), string>();
        var withoutPlace = new OrderedDictionary<(string, string), double>();
        foreach (var ((application, whole_key), weight) in whole)
        {
            var without_place = LetterKeyParts.WithoutPlace(whole_key);
            // A pair whose weight reaches minOccurrences keeps its place, and a lighter one falls
            // back to its placeless form. Weight enters the placeless total only when the pair was
            // demoted or already had an empty place, so a key that kept its place does not add to
            // its placeless sibling.
            var choice = weight >= minOccurrences ? whole_key : without_place;
            kept[(application, whole_key)] = choice;
            if (!string.Equals(choice, whole_key, StringComparison.Ordinal) ||
                string.Equals(whole_key, without_place, StringComparison.Ordinal))
            {
                Add(withoutPlace, (application, without_place), weight);
            }
        }

        var shared = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            // Rows with an empty application or key were never summed, so the lookup misses and
            // they yield "". With minOccurrences 3, two demoted keys of weight 2 in one
            // application pool to 4 and both rows get the shared key. A lone demoted key of weight
            // 2 gets "".
            var key = kept.GetValueOrDefault((applications[index], keys[index]), "");
            if (key.Length > 0 &&
                string.Equals(key, LetterKeyParts.WithoutPlace(key), StringComparison.Ordinal) &&
                withoutPlace.GetValueOrDefault((applications[index], key)) < minOccurrences)
            {
                key = "";
            }
            shared.Add(key.Length > 0
                ? string.Join('\u001F', "~", applications[index], key)
                : "");
        }

        return shared;
    }

    public static KeyedLetters BuildCaptionLetters(
        IReadOnlyList<string> applications, IReadOnlyList<string> keys, IReadOnlyList<double> weights,
        int minOccurrences, int firstLetter, IReadOnlyList<string>? shown = null)
    {
        var count = Math.Min(Math.Min(applications.Count, keys.Count), weights.Count);
        // Supplied spellings also bound the rows read. Without them no spellings are gathered, and
        // exact keys get no display text.
        if (shown is not null)
        {
            count = Math.Min(count, shown.Count);
        }

        var exactWeight = new OrderedDictionary<(string, string), double>();
        var byExact = new Dictionary<(string, string), OrderedDictionary<string, double>>();
        for (var index = 0; index < count; index++)
        {
            if (keys[index].Length == 0 || applications[index].Length == 0)
            {
                continue;
            }

            var exactIdentity = (applications[index], keys[index]);
            Add(exactWeight, exactIdentity, weights[index]);
            var view = shown is null ? "" : shown[index];
            // A row with an empty spelling still counts toward its pair's weight but adds no
            // candidate spelling.
            if (view.Length == 0)
            {
                continue;
            }

            if (!byExact.TryGetValue(exactIdentity, out var spellings))
            {
                spellings = new OrderedDictionary<string, double>(StringComparer.Ordinal);
                byExact[exactIdentity] = spellings;
            }
            Add(spellings, view, weights[index]);
        }

        var numbered = new OrderedDictionary<(string Application, string Base), List<(string, string)>>();
        // Exact keys whose text part holds a digit are grouped by application and their
        // WithoutNumbers form. Keys whose normalized text no longer matches Word are skipped.
        // Split pads missing parts with "", so index 2 always exists.
        foreach (var (application, exactKey) in exactWeight.Keys)
        {
            if (!HasDigit.IsMatch(LetterKeyParts.Split(exactKey, 3)[2]))
            {
                continue;
            }
            var normalized = CaptionLetterKeys.WithoutNumbers(exactKey);
            if (!CaptionLetterKeys.Word.IsMatch(LetterKeyParts.Split(normalized, 3)[2]))
            {
                continue;
            }
            if (!numbered.TryGetValue((application, normalized), out var members))
            {
                members = [];
                numbered[(application, normalized)] = members;
            }
            members.Add((application, exactKey));
        }

        var detected = new OrderedDictionary<string, double>(StringComparer.Ordinal);
        var shownByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        var consolidated = new HashSet<(string, string)>();
        foreach (var ((application, baseKey), members) in numbered)
        {
            // Members of weight 1, 2, 3 and 1 merge into one key of weight 7, which passes
            // minOccurrences 5 though no member would alone. Groups with fewer members stay as
            // separate exact keys below.
            if (members.Count < NumberedMinVariants)
            {
                continue;
            }
            consolidated.UnionWith(members);
            var key = string.Join('\u001F', "#", application, baseKey);
            detected[key] = members.Sum(member => exactWeight[member]);
            var representative = members[0];
            // The heaviest member represents the group. On equal weight the ordinally greater
            // (application, key) wins, so the choice does not depend on insertion order.
            foreach (var member in members.Skip(1))
            {
                var memberWeight = exactWeight[member];
                var representativeWeight = exactWeight[representative];
                var comparison = memberWeight.CompareTo(representativeWeight);
                if (comparison > 0 || (comparison == 0 && CompareKeys(member, representative) > 0))
                {
                    representative = member;
                }
            }
            var variant = byExact.TryGetValue(representative, out var representativeSpellings)
                ? Heaviest(representativeSpellings)
                : "";
            // The display text is the representative's heaviest spelling with NumberPart matches
            // removed, whitespace collapsed and trailing spaces, signs and number marks trimmed.
            shownByKey[key] = Captions.CollapseWhitespace(CaptionLetterKeys.NumberPart.Replace(variant, ""))
                .TrimEnd(NumberedTailCharacters);
        }
        // Every exact pair not absorbed into a group becomes an "=" key. shownByKey is filled for
        // every detected key, so the lookup inside Numbered cannot miss.
        foreach (var (pair, weightValue) in exactWeight)
        {
            if (consolidated.Contains(pair))
            {
                continue;
            }
            var key = string.Join('\u001F', "=", pair.Item1, pair.Item2);
            detected[key] = weightValue;
            shownByKey[key] = byExact.TryGetValue(pair, out var spellings) ? Heaviest(spellings) : "";
        }
        // Keys below minOccurrences are dropped, and the rest are ordered by falling weight, then
        // by ordinal key, which fixes the letter each one receives.
        return Numbered(
            [.. detected.Where(pair => pair.Value >= minOccurrences).OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key)],
            firstLetter,
            key => shownByKey[key]);
    }

    /// <summary>Labels made of a caption's leading words: the phrase is cut where a
    /// value, a colon or a quote follows it, or where it branches into more than
    /// <see cref="OpenContinuations"/> different next words.</summary>
    public static KeyedLetters BuildPrefixLetters(
        IReadOnlyList<string> applications, IReadOnlyList<string> keys, IReadOnlyList<double> weights,
        int minOccurrences, int firstLetter)
    {
        var count = Math.Min(Math.Min(applications.Count, keys.Count), weights.Count);
        var exactWeight = new OrderedDictionary<(string, string), double>();
        for (var index = 0; index < count; index++)
        {
            if (keys[index].Length > 0 && applications[index].Length > 0)
            {
                Add(exactWeight, (applications[index], keys[index]), weights[index]);
            }
        }

        // First pass: for each prefix of one to four words that still has a following word,
        // collect the distinct match forms of that next word. Sets are keyed by application,
        // scope, role and the prefix's match form, so spellings with the same match form share one
        // set.
        var continuations = new Dictionary<(string, string, string, string), HashSet<string>>();
        foreach (var (application, exactKey) in exactWeight.Keys)
        {
            var parts = LetterKeyParts.Split(exactKey, 3);
            var words = Words(parts[2]);
            for (var length = 1; length <= Math.Min(PrefixMaxWords, words.Length - 1); length++)
            {
                var prefix = (application, parts[0], parts[1], LabelKeyText(words[..length]));
                if (!continuations.TryGetValue(prefix, out var next))
                {
                    next = new HashSet<string>(StringComparer.Ordinal);
                    continuations[prefix] = next;
                }
                next.Add(CaptionLetterKeys.MatchForm(words[length]));
            }
        }

        var detected = new OrderedDictionary<string, double>(StringComparer.Ordinal);
        var spellings = new Dictionary<string, OrderedDictionary<string, double>>(StringComparer.Ordinal);
        // Second pass: each exact key gives its whole weight to at most one label, the shortest
        // prefix that is closed or open. The walk stops without a label when the last prefix word
        // holds a value or the label found is rejected.
        foreach (var ((application, exactKey), weight) in exactWeight)
        {
            var parts = LetterKeyParts.Split(exactKey, 3);
            var scope = parts[0];
            var role = parts[1];
            var words = Words(parts[2]);
            for (var length = 1; length <= Math.Min(PrefixMaxWords, words.Length - 1); length++)
            {
                if (ValueWord.IsMatch(words[length - 1]))
                {
                    break;
                }

                // This entry always exists, since the first pass built the same tuple over the
                // same lengths.
                var next = continuations[(application, scope, role, LabelKeyText(words[..length]))];
                // Words "Total:" and "42" close at length 1, because the next word holds a digit
                // and the prefix ends in a colon, giving the label "Total". Open means more than
                // eight distinct next words.
                var closed = ValueWord.IsMatch(words[length]) || EndsTheLabel(words[length - 1]) ||
                    OpeningQuotes.Any(quote => words[length].StartsWith(quote, StringComparison.Ordinal));
                var open = next.Count > OpenContinuations;
                if (!closed && !open)
                {
                    continue;
                }

                var label = LabelText(words[..length]);
                // An open but unclosed prefix is refused for the role "элемент". Any refusal ends
                // the walk instead of trying a longer prefix.
                if ((!closed && string.Equals(role, "элемент", StringComparison.Ordinal)) ||
                    label.Length == 0 || !FitsAsLabel(label) || CaptionLetterKeys.MatchForm(label).Length == 0)
                {
                    break;
                }

                // Spellings are kept per key, so the display text is the heaviest written form
                // among those sharing one match form.
                var key = string.Join('\u001F', LetterKeyParts.Prefix, application, scope, role, CaptionLetterKeys.MatchForm(label));
                Add(detected, key, weight);
                if (!spellings.TryGetValue(key, out var labelSpellings))
                {
                    labelSpellings = new OrderedDictionary<string, double>(StringComparer.Ordinal);
                    spellings[key] = labelSpellings;
                }
                Add(labelSpellings, label, weight);
                break;
            }
        }

        return Numbered(
            [.. detected.Where(pair => pair.Value >= minOccurrences).OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key)],
            firstLetter,
            key => Heaviest(spellings[key]));
    }

    internal static bool FitsAsLabel(string label)
    {
        // Letter counts only ASCII Latin and Cyrillic letters, so letters from other scripts do
        // not count toward the four-letter minimum.
        var letters = Letter.Count(label);
        // Because && binds tighter than ||, all-uppercase labels are rejected only when they have
        // five letters or fewer. Angle brackets, a backslash, sentence punctuation or two or more
        // CyrillicWord matches after the first word also reject a label.
        if (letters < LabelMinLetters || !CaptionLetterKeys.Word.IsMatch(label) ||
            IsUpper(label) && letters <= ShortAbbreviationLetters ||
            label.Contains('<', StringComparison.Ordinal) || label.Contains('>', StringComparison.Ordinal) ||
            CaptionLetterKeys.EditorHint.IsMatch(label + ".") ||
            SentenceEnd.IsMatch(label) ||
            Words(label).Skip(1).Count(word => CaptionLetterKeys.CyrillicWord.IsMatch(word)) >= 2 ||
            label.Contains('\\', StringComparison.Ordinal) ||
            CaptionLetterKeys.IsJunkCaption(label, false))
        {
            return false;
        }

        return true;
    }

    /// <summary>A word ending in a colon closes the label.</summary>
    internal static bool EndsTheLabel(string word) =>
        word.EndsWith(':') && word.Length > 1;

    /// <summary>
    /// "Report (" becomes "Report" after the first trim. Then one listed short word at the end is
    /// cut, and end punctuation is trimmed again, since the cut can expose a comma or colon.
    /// </summary>
    internal static string LabelText(IReadOnlyList<string> words) =>
        TrailingPreposition.Replace(string.Join(' ', words).TrimEnd(LabelTailCharacters).Trim(), "").TrimEnd(LabelEndCharacters);

    /// <summary>The written label in its match form, used as a comparison key.</summary>
    internal static string LabelKeyText(IReadOnlyList<string> words) =>
        CaptionLetterKeys.MatchForm(LabelText(words));

    /// <summary>
    /// Yields scope, role and label match form joined by U+001F, from the longest allowed prefix
    /// down to one word, skipping empty match forms. A one-word text yields none.
    /// </summary>
    internal static IReadOnlyList<string> PrefixesOf(string key)
    {
        var parts = LetterKeyParts.Split(key, 3);
        var words = Words(parts[2]);
        var prefixes = new List<string>();
        for (var length = Math.Min(PrefixMaxWords, words.Length - 1); length >= 1; length--)
        {
            var base_ = LabelKeyText(words[..length]);
            if (base_.Length > 0)
            {
                prefixes.Add(string.Join('\u001F', parts[0], parts[1], base_));
            }
        }
        return prefixes;
    }

    /// <summary>The spelling with the greatest weight, ties going to the ordinally
    /// first one.</summary>
    internal static string Heaviest(IReadOnlyDictionary<string, double> weights)
    {
        // The chosen flag lets the first entry win even at zero or negative weight. An empty
        // dictionary yields "".
        var best = "";
        var bestWeight = 0d;
        var chosen = false;
        foreach (var (caption, weight) in weights)
        {
            if (!chosen || weight > bestWeight || (weight == bestWeight && string.CompareOrdinal(caption, best) < 0))
            {
                best = caption;
                bestWeight = weight;
                chosen = true;
            }
        }
        return best;
    }

    static KeyedLetters Numbered(IReadOnlyList<string> kept, int firstLetter, Func<string, string> shownOf)
    {
        // Each kept key gets one letter, firstLetter plus its position, so with firstLetter 10
        // three keys get 10, 11 and 12. Keys with empty display text get a letter but no label
        // entry.
        var numbered = new List<KeyValuePair<string, IReadOnlyList<int>>>(kept.Count);
        var labels = new List<KeyValuePair<string, string>>();
        for (var index = 0; index < kept.Count; index++)
        {
            numbered.Add(KeyValuePair.Create<string, IReadOnlyList<int>>(kept[index], [firstLetter + index]));
            var label = shownOf(kept[index]);
            if (label.Length > 0)
            {
                labels.Add(KeyValuePair.Create(kept[index], label));
            }
        }
        return new KeyedLetters(numbered, labels);
    }

    /// <summary>
    /// A null separator splits on whitespace, and dropping empty entries keeps repeated spaces from
    /// producing empty words.
    /// </summary>
    static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    static void Add<TKey>(OrderedDictionary<TKey, double> sums, TKey key, double weight)
    {
        // A missing key reads as 0. OrderedDictionary keeps the position of a key's first
        // insertion, so later passes iterate in first-seen order.
        sums[key] = sums.GetValueOrDefault(key) + weight;
    }

    static int CompareKeys((string Application, string Key) left, (string Application, string Key) right)
    {
        // Compares ordinally by application first, then by key.
        var application = string.CompareOrdinal(left.Application, right.Application);
        return application != 0 ? application : string.CompareOrdinal(left.Key, right.Key);
    }

    static bool IsUpper(string text)
    {
        // True only when at least one uppercase letter appears and no lowercase or titlecase
        // letter does. Digits and punctuation are ignored, so "PDF 2" counts and "" does not.
        var seen = false;
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter)
            {
                return false;
            }
            if (category == UnicodeCategory.UppercaseLetter)
            {
                seen = true;
            }
        }
        return seen;
    }
}
