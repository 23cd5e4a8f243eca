using System.Collections.Frozen;
using System.Text.RegularExpressions;
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Letters;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>The per-letter evidence the namers read.</summary>
internal sealed record LetterForNaming(
    string Key,
    string Application,
    string System,
    string Role,
    int Work,
    IReadOnlyList<(string Text, int Count)> Samples,
    IReadOnlyList<(string Caption, int Count)> Captions,
    IReadOnlyList<(string Caption, int Count)> Actions,
    IReadOnlyList<(string Caption, int Count)> Places,
    string CaptionRole,
    string SystemLabel);

/// <summary>
/// How a letter is named. Deliberately per-letter and deterministic: two letters in
/// different systems get the same name if their screens look alike, and the name must
/// tell them apart.
/// </summary>
internal static class LetterNameRules
{
    public const int CaptionInNameMaxChars = 34;

    public const double PlaceDominance = 0.5;

    const string ElementRole = "элемент";

    const string TrimmedAfterCut = " ,.;:";

    const string Ellipsis = "…";

    const string NameWithCaption = "Выбор «{caption}»";

    static readonly FrozenDictionary<string, string> GenericNameByRole = new Dictionary<string, string>
    {
        ["поле"] = "Ввод в поле",
        ["кнопка"] = "Нажатие кнопки без подписи",
        ["таблица"] = "Выбор строки в таблице",
        ["список"] = "Выбор в списке",
        ["вкладка"] = "Переключение вкладки",
        ["меню"] = "Выбор пункта меню",
        ["ссылка"] = "Переход по ссылке",
        ["значок"] = "Нажатие значка",
        [ElementRole] = "Действие без подписи",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    static readonly FrozenDictionary<string, string> GenericNameByRoleInPlace = new Dictionary<string, string>
    {
        ["поле"] = "Ввод в поле в разделе «{place}»",
        ["кнопка"] = "Нажатие кнопки в разделе «{place}»",
        ["таблица"] = "Выбор строки в таблице раздела «{place}»",
        ["список"] = "Выбор в списке раздела «{place}»",
        ["вкладка"] = "Переключение вкладки в разделе «{place}»",
        ["меню"] = "Выбор пункта меню в разделе «{place}»",
        ["ссылка"] = "Переход по ссылке в разделе «{place}»",
        ["значок"] = "Нажатие значка в разделе «{place}»",
        [ElementRole] = "Действие в разделе «{place}»",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Has no ElementRole entry, so that role and unknown roles fall back to NameWithCaption.
    /// </summary>
    static readonly FrozenDictionary<string, string> NameByRoleWithCaption = new Dictionary<string, string>
    {
        ["кнопка"] = "Нажатие кнопки «{caption}»",
        ["поле"] = "Ввод в поле «{caption}»",
        ["вкладка"] = "Переход на вкладку «{caption}»",
        ["меню"] = "Выбор пункта меню «{caption}»",
        ["список"] = "Выбор «{caption}» в списке",
        ["таблица"] = "Выбор «{caption}» в таблице",
        ["ссылка"] = "Переход по ссылке «{caption}»",
        ["значок"] = "Нажатие значка «{caption}»",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    public static string GenericClusterName(
        string role,
        IReadOnlyList<(string Caption, int Count)>? places = null,
        int work = 0)
    {
        var actionRole = GenericNameByRole.ContainsKey(role) ? role : ElementRole;
        // Only the first non-junk place counts. If it falls below half the work, no place is
        // named, whatever follows. Work 10 with count 4 (4 < 5) gives the plain generic name. Work
        // 0 skips the check.
        foreach (var (caption, count) in places ?? [])
        {
            if (CaptionLetterKeys.IsJunkCaption(caption))
                continue;
            // A place that covers less than half of the letter's work does not name it.
            if (work != 0 && count < PlaceDominance * work)
                break;
            // Indexes the in-place table with a key checked only against GenericNameByRole, so
            // both tables must keep the same roles or this throws KeyNotFoundException.
            return GenericNameByRoleInPlace[actionRole].Replace(
                "{place}",
                ShortCaption(caption),
                StringComparison.Ordinal);
        }
        return GenericNameByRole[actionRole];
    }

    public static string ShortCaption(string caption)
    {
        // Whitespace runs collapse to single spaces before the length is measured.
        var text = string.Join(" ", caption.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length <= CaptionInNameMaxChars)
            return text;
        var prefix = TextBudget.Prefix(text, CaptionInNameMaxChars);
        // The cut goes back to the last space in the prefix so no word is split. A prefix with no
        // space is kept whole.
        var clipped = prefix.LastIndexOf(' ');
        var cut = clipped < 0 ? prefix : prefix[..clipped];
        // Trailing separators go before the ellipsis, so a cut never ends in ", …".
        return (cut.Length > 0 ? cut : prefix).TrimEnd(TrimmedAfterCut.ToCharArray()) + Ellipsis;
    }

    public static string CaptionClusterName(string role, IReadOnlyList<(string Caption, int Count)> captions)
    {
        var template = NameByRoleWithCaption.GetValueOrDefault(role, NameWithCaption);
        // The first non-junk caption wins. If every caption is junk, the name falls back to the
        // generic one with no place.
        foreach (var (caption, _) in captions)
            if (!CaptionLetterKeys.IsJunkCaption(caption))
                return template.Replace("{caption}", ShortCaption(caption), StringComparison.Ordinal);
        return GenericClusterName(role);
    }

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching of Cyrillic independent of the current
    /// culture.
    /// </summary>
    static readonly Regex VagueName = new(
        @"работа с|работа в|различн|разны[ех]|разным|прочее|прочие|взаимодействи|элемент\w* интерфейс\w*|с интерфейсом|действия в",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsVague(string name)
    {
        var words = name.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // A name of fewer than two words is vague by rule.
        if (words.Length < 2)
            return true;
        // Collapsing whitespace lets patterns written with one space match names that have
        // several.
        var normalized = string.Join(" ", words);
        return VagueName.IsMatch(normalized);
    }

    public const int DisambiguationMaxWords = 2;

    public const int DisambiguationMaxChars = 24;

    /// <summary>
    /// The non-junk captions, in short form, that are short enough to serve as a
    /// distinguishing tail.
    /// </summary>
    public static IReadOnlyList<string> DistinguishingCaptions(IReadOnlyList<(string Caption, int Count)> captions)
    {
        var short_ = new List<string>();
        foreach (var (caption, _) in captions)
        {
            if (CaptionLetterKeys.IsJunkCaption(caption))
                continue;
            var candidate = ShortCaption(caption);
            // Clipped captions, captions over 24 characters and captions over two words are
            // dropped. "Сохранить" qualifies, "Сохранить и закрыть" does not.
            if (!candidate.EndsWith(Ellipsis, StringComparison.Ordinal)
                && candidate.Length <= DisambiguationMaxChars
                && candidate.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length <= DisambiguationMaxWords)
                short_.Add(candidate);
        }
        return short_;
    }

    /// <summary>
    /// Tells apart the letters of one system that share a name: each gets its name plus
    /// a short caption of its own, when it has one.
    ///
    /// Driven by the names that are now in force, system by system — never by the raw,
    /// per-letter-unique names, where no two letters would ever look alike. The rule
    /// is mechanical: a short caption that is one of the letter's own, and shows up
    /// with no other letter of the same name in the system. A letter that has no such
    /// caption draws none; guessing one would lie.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Disambiguate(
        IReadOnlyDictionary<string, string> names,
        IReadOnlyList<LetterForNaming> letters)
    {
        // Groups keep first-seen order and are keyed by system and current name. A letter without
        // a name gets "" and is skipped below.
        var groups = new OrderedDictionary<(string System, string Name), List<LetterForNaming>>();
        foreach (var letter in letters)
        {
            var key = (letter.System, names.GetValueOrDefault(letter.Key, ""));
            if (!groups.TryGetValue(key, out var group))
            {
                group = new List<LetterForNaming>();
                groups.Add(key, group);
            }
            group.Add(letter);
        }

        // Starts as a copy of the names, so letters that gain no caption keep their name
        // unchanged.
        var result = new OrderedDictionary<string, string>(names, StringComparer.Ordinal);
        foreach (var ((_, name), group) in groups)
        {
            if (group.Count < 2 || name.Length == 0)
                continue;
            // A letter is told apart by the captions of its actions; when those give
            // none, by the captions of its places.
            var letterCaptions = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var letter in group)
            {
                // Action captions come first. Place captions are used only when the actions yield
                // none.
                var fromActions = DistinguishingCaptions(LetterProfiles.HeavyEnough(letter.Actions, letter));
                letterCaptions[letter.Key] = fromActions.Count > 0
                    ? fromActions
                    : DistinguishingCaptions(LetterProfiles.HeavyEnough(letter.Places, letter));
            }
            // A caption that more than one letter of the group shows tells none of
            // them apart — such captions are no evidence at all.
            var lettersWith = letterCaptions.Values
                .SelectMany(captions => captions.Distinct(StringComparer.Ordinal))
                .CountBy(caption => caption, StringComparer.Ordinal)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var loweredName = name.ToLowerInvariant();
            foreach (var letter in group)
            {
                // Every caption here was counted in lettersWith, so the lookup cannot miss. The
                // first caption in the letter's own order shown by no other letter of the group is
                // taken.
                var distinguishing = letterCaptions[letter.Key]
                    .FirstOrDefault(caption => lettersWith[caption] == 1);
                // A caption the name already contains, ignoring case, is not added again. This
                // avoids "Нажатие кнопки «Сохранить»: «Сохранить»".
                if (distinguishing is not null && !loweredName.Contains(distinguishing.ToLowerInvariant(), StringComparison.Ordinal))
                    result[letter.Key] = $"{name}: «{distinguishing}»";
            }
        }
        return result;
    }

    public static string WithSystem(string name, string systemLabel)
    {
        var label = string.Join(" ", systemLabel.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A label that is empty after collapsing, or already contained in the name ignoring case,
        // leaves the name unchanged.
        return label.Length == 0 || name.ToLowerInvariant().Contains(label.ToLowerInvariant(), StringComparison.Ordinal)
            ? name
            : $"{name} ({label})";
    }
}
