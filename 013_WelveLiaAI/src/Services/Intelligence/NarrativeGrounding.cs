/*
 * Finds numbers in a narrative that appear nowhere in the evidence texts. The narrative counts as
 * grounded only when no such number remains.
 */
using System.Text.RegularExpressions;

namespace WelveLia.AI.Services.Intelligence;

public static class NarrativeGrounding
{
    public sealed record Result(bool Grounded, IReadOnlyList<string> UngroundedNumbers);

    public static Result Check(string narrative, IEnumerable<string> evidenceTexts)
    {
        // An empty or whitespace narrative has no numbers, so it passes.
        if (string.IsNullOrWhiteSpace(narrative))
        {
            return new Result(true, []);
        }

        var evidenceNumbers = ExtractNumbers(string.Join(" \n ", evidenceTexts)).ToHashSet();
        var ungrounded = ExtractNumbers(narrative)
            .Where(number => number.Length > 1)
            .Distinct()
            .Where(number => !evidenceNumbers.Any(evidenceNumber => evidenceNumber == number ||
                                                                     evidenceNumber.StartsWith(number + ".", StringComparison.Ordinal)))
            .ToList();

        return new Result(ungrounded.Count == 0, ungrounded);
    }

    private static IEnumerable<string> ExtractNumbers(string text) =>
        Regex.Matches(Normalize(text), @"\d+(?:\.\d+)?")
            .Select(match => match.Value);

    /// <summary>
    /// Commas become dots, so "3,5" matches "3.5". A value such as "1,234" becomes "1.234" as well.
    /// </summary>
    private static string Normalize(string value) => value.Replace(',', '.');
}
