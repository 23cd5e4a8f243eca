using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// A set of letters kept in one canonical form: unique, ascending by value.
/// A pattern is a <i>set</i>, so {0, 1} and {1, 0} are the same pattern and
/// must not occupy two slots in the window index. The textual order is
/// derived only for display, which real cluster hashes need and zero-padded
/// integer hashes do not — sorting by value and sorting by text disagree once
/// hashes share a prefix.
/// </summary>
public sealed class LetterSet : IEquatable<LetterSet>
{
    private readonly int[] letters;
    private readonly int hashCode;
    private int[]? textuallySorted;

    public LetterSet(IEnumerable<int> letters)
    {
        // This is the canonical form everything else relies on. For example, [3, 1, 3] becomes [1,
        // 3], and an empty input gives an empty set.
        this.letters = letters.Distinct().Order().ToArray();

        // The hash is taken over the canonical array, so {1, 0} and {0, 1} hash alike.
        var hash = new HashCode();
        foreach (var letter in this.letters)
        {
            hash.Add(letter);
        }

        hashCode = hash.ToHashCode();
    }

    /// <summary>Ascending by value. This is the identity order.</summary>
    public IReadOnlyList<int> Letters => letters;

    /// <summary>The same contents as a contiguous span, for the hot paths.</summary>
    internal ReadOnlySpan<int> AscendingLetters => letters;

    /// <summary>
    /// Ordinal by decimal string: "1" &lt; "10" &lt; "2"… Derived once from
    /// the canonical contents, so the result does not depend on how the set
    /// was built.
    /// </summary>
    public IReadOnlyList<int> TextuallySorted =>
        textuallySorted ??= [.. letters.Order(TextualOrder.Ints)];

    public bool Contains(int letter)
    {
        // Binary search is valid only because the constructor sorted the array ascending.
        return Array.BinarySearch(letters, letter) >= 0;
    }

    public bool Equals(LetterSet? other)
    {
        if (other is null)
        {
            return false;
        }

        return ReferenceEquals(this, other)
            || (hashCode == other.hashCode && letters.AsSpan().SequenceEqual(other.letters));
    }

    public override bool Equals(object? obj) => Equals(obj as LetterSet);

    public override int GetHashCode() => hashCode;

    /// <summary>
    /// Two nulls compare equal; null against a set compares unequal.
    /// </summary>
    public static bool operator ==(LetterSet? left, LetterSet? right) =>
        left?.Equals(right) ?? right is null;

    public static bool operator !=(LetterSet? left, LetterSet? right) => !(left == right);

    public override string ToString() => "{" + string.Join(", ", letters) + "}";
}
