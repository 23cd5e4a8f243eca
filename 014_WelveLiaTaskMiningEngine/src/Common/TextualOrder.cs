namespace WelveLia.TaskMining.Engine.Common;

using System.Globalization;

/// <summary>
/// Orders id values by their decimal text.
/// Sorting the numbers numerically would place 9 before 10.
/// </summary>
public static class TextualOrder
{
  /// <summary>Twenty digits cover every Int64 value, so a stack buffer always fits.</summary>
  private const int MaxDigits = 20;

  public static IComparer<long> Longs { get; } = Comparer<long>.Create(Compare);

  /// <summary>
  /// Ints are widened to long, and their text is unchanged.
  /// </summary>
  public static IComparer<int> Ints { get; } = Comparer<int>.Create((left, right) => Compare(left, right));

  /// <summary>Orders sequences element by element in textual order, the shorter first on a common prefix.</summary>
  public static IComparer<IReadOnlyList<int>> Sequences { get; } = Comparer<IReadOnlyList<int>>.Create((left, right) =>
  {
    for (var index = 0; index < Math.Min(left.Count, right.Count); index++)
    {
      // Elements compare as text, so [10] sorts before [9].
      var step = Compare(left[index], right[index]);
      if (step != 0)
      {
        return step;
      }
    }

    // On a common prefix the shorter sequence comes first.
    return left.Count.CompareTo(right.Count);
  });

  public static int Compare(long left, long right)
  {
    // Long.MinValue needs 19 digits and a sign, which is exactly 20 chars, so formatting always
    // fits.
    Span<char> leftText = stackalloc char[MaxDigits];
    Span<char> rightText = stackalloc char[MaxDigits];
    left.TryFormat(leftText, out var leftChars, provider: CultureInfo.InvariantCulture);
    right.TryFormat(rightText, out var rightChars, provider: CultureInfo.InvariantCulture);
    // Chars compare ordinally. The minus sign sorts before digits, so negatives come first,
    // ordered -1, -10, -2.
    return leftText[..leftChars].SequenceCompareTo(rightText[..rightChars]);
  }

  public static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);
}
