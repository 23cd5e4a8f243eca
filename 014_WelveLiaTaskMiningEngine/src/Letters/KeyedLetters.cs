using System.Text.RegularExpressions;

namespace WelveLia.TaskMining.Engine.Letters;

/// <summary>An ordered map from letter key to the indices of the letters it
/// names, plus the caption shown per key. A key joins a kind marker, the
/// application and a caption, value prefix or generic name. Later entries
/// replace earlier ones for the same key.</summary>
public sealed class KeyedLetters
{
    private static readonly Regex HasDigit = new(@"\d", RegexOptions.CultureInvariant);

    /// <summary>
    /// Assigning an existing key replaces its value and keeps its original position, so replaced
    /// keys keep the earlier order.
    /// </summary>
    private readonly OrderedDictionary<string, IReadOnlyList<int>> lettersByKey;
    private readonly OrderedDictionary<string, string> shownByKey;

    public KeyedLetters(
        IEnumerable<KeyValuePair<string, IReadOnlyList<int>>>? lettersByKey = null,
        IEnumerable<KeyValuePair<string, string>>? shownByKey = null)
    {
        this.lettersByKey = new OrderedDictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);
        this.shownByKey = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in lettersByKey ?? [])
        {
            this.lettersByKey[pair.Key] = pair.Value;
        }
        foreach (var pair in shownByKey ?? [])
        {
            this.shownByKey[pair.Key] = pair.Value;
        }
    }

    /// <summary>Letter indices per key, in insertion order.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> LettersByKey => this.lettersByKey;

    /// <summary>Caption shown on the element, per key.</summary>
    public IReadOnlyDictionary<string, string> ShownByKey => this.shownByKey;

    /// <summary>The letters a request may target, trying in order: the exact
    /// caption, the caption without numbers when it holds a digit, each prefix
    /// of the value, the generic name, and the generic name without its place.
    /// Empty when no key fits.</summary>
    public IReadOnlyList<int> Candidates(string application, string caption, string generic = "", string value = "")
    {
        if (application.Length == 0) return [];
        // The first part of each key marks its kind: "=" exact, "#" without numbers, "^" value
        // prefix, "~" generic. Equal text under different kinds never collides.
        const string separator = "\u001F";
        if (caption.Length > 0)
        {
            // The first hit wins, so an exact caption match shadows every looser match below.
            if (this.lettersByKey.TryGetValue(string.Join(separator, "=", application, caption), out var exact)) return exact;
            if (HasDigit.IsMatch(caption)
                && this.lettersByKey.TryGetValue(string.Join(separator, "#", application, CaptionLetterKeys.WithoutNumbers(caption)), out var withoutNumbers))
            {
                return withoutNumbers;
            }
        }
        if (value.Length > 0)
        {
            // Prefixes are tried in the order PrefixesOf yields them, and the first one present
            // wins.
            foreach (var prefix in LetterBuilders.PrefixesOf(value))
            {
                if (this.lettersByKey.TryGetValue(string.Join(separator, "^", application, prefix), out var byPrefix)) return byPrefix;
            }
        }
        if (generic.Length > 0)
        {
            if (this.lettersByKey.TryGetValue(string.Join(separator, "~", application, generic), out var byGeneric)) return byGeneric;
            if (this.lettersByKey.TryGetValue(string.Join(separator, "~", application, LetterKeyParts.WithoutPlace(generic)), out var withoutPlace)) return withoutPlace;
        }
        return [];
    }

    /// <summary>The first letter the caption key fits;
    /// <c>-1</c> when none does.</summary>
    public int Resolve(string application, string key)
    {
        // The key is passed as the caption with no generic name or value, so only the exact and
        // digit-free lookups can match.
        var candidates = Candidates(application, key);
        return candidates.Count > 0 ? candidates[0] : -1;
    }

    /// <summary>Key per element index, latest wins.</summary>
    public IReadOnlyDictionary<int, string> KeysByLetter()
    {
        var byIndex = new OrderedDictionary<int, string>();
        foreach (var (key, positions) in this.lettersByKey)
        {
            foreach (var index in positions)
            {
                // An index listed under several keys ends up with the last such key in insertion
                // order.
                byIndex[index] = key;
            }
        }
        return byIndex;
    }

    public static KeyedLetters FromRows(IEnumerable<(string Key, int Index)> rows)
    {
        // A sorted set drops duplicate indices and sorts them ascending, so Resolve picks the
        // smallest index.
        var byKey = new OrderedDictionary<string, SortedSet<int>>(StringComparer.Ordinal);
        foreach (var (key, index) in rows)
        {
            // Rows with an empty key are dropped. Built this way, the result has no shown
            // captions.
            if (key.Length == 0) continue;
            if (!byKey.TryGetValue(key, out var set)) byKey[key] = set = [];
            set.Add(index);
        }
        return new KeyedLetters(byKey.Select(pair => KeyValuePair.Create(pair.Key, (IReadOnlyList<int>)pair.Value.ToList())));
    }

    /// <summary>Both letter assignments together: for a key present in both,
    /// <paramref name="second"/>'s indices and shown caption replace
    /// <paramref name="first"/>'s.</summary>
    public static KeyedLetters Merge(KeyedLetters first, KeyedLetters second) =>
        new(first.lettersByKey.Concat(second.lettersByKey), first.shownByKey.Concat(second.shownByKey));
}
