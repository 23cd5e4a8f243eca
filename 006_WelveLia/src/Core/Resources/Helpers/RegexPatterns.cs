using System.Text.RegularExpressions;

namespace WelveLia.Core.Resources.Helpers;

public static partial class RegexPatterns
{
    /// <summary>
    /// Inside a character class \b is backspace, not a word boundary. The same holds in the
    /// patterns below.
    /// </summary>
    [GeneratedRegex(@"[\r\n\t\b]")]
    public static partial Regex AlphabeticalCharactersRegex();

    [GeneratedRegex(@"[\t\b]")]
    public static partial Regex SqlTabBackspaceRegex();

    [GeneratedRegex(@"[\t\b/]")]
    public static partial Regex SqlTabBackspaceDateRegex();

    [GeneratedRegex(@"[\t\b,]")]
    public static partial Regex SqlTabBackspaceRepeatedCharRegex();

    /// <summary>
    /// Greedy and line-bound: the group spans from the first quote to the last one on the same
    /// line. E.g. "a" and "b" captures a" and "b.
    /// </summary>
    [GeneratedRegex(@"""(.*)""")]
    public static partial Regex DoubleQuotesSurroundingStringRegex();

    /// <summary>
    /// Same greedy rule as above with single quotes. E.g. 'x','y' captures x','y.
    /// </summary>
    [GeneratedRegex(@"'(.*)'")]
    public static partial Regex SingleQuotesSurroundingStringRegex();

    /// <summary>
    /// Matches: {"\n", "\n\n\n"}, {" ", "____"}, {" \n \n \n ", "_______" }.
    /// Dont match: {"\n","\t"}.
    /// </summary>
    [GeneratedRegex(@"(?<=(^|\s))(?![\t])(?<sp>\s+)(?=((?!\k<sp>)\s)|$)")]
    public static partial Regex MatchFirstFoundIdenticalWhitespaceCharactersRegex();

    /// <summary>
    /// Checks if named properties keys have single quotes. E.g. @SomeNamedProperty='SomePropertyValue'.
    /// </summary>
    [GeneratedRegex(@"@\w+='.+?'")]
    public static partial Regex CheckNamedPropertySingleQuotesAnyCharacterLazyRegex();
    
    /// <summary>
    /// Matches single-quoted values, but unlike CheckNamedPropertySingleQuotesAnyCharacterLazyRegex regex doesn't require a named property key before them. 
    /// Matches "@SomeNamedProperty=\n\nand\n\nand 'SomePropertyValue'". 
    /// it used to parse array properties. E.g '{ 10001, 10002, ...}.'
    /// </summary>
    [GeneratedRegex(@"'.+?'")]
    public static partial Regex CheckNamedPropertySingleQuotesAnyCharacterLazyWithoutNewlinesRegex();

    /// <summary> Matches named properties keys. E.g. @SomeNamedProperty.
    /// </summary>
    [GeneratedRegex(@"@\w+")]
    public static partial Regex CheckNamedPropertyRegex();
    
    /// <summary>
    /// it used to parse outputs from functions. E.g. /usp_FuncSomeFunction[@SomeNamedProperty=10001, @SomeNamedProperty2=100002, ...]
    /// </summary>
    [GeneratedRegex(@"/\w+\[((?>[^][]+|(?<o>)\[|(?<-o>]))*)]")]
    public static partial Regex ParseToParametersRegex();

    /// <summary>
    /// it used to parse outputs from functions. E.g. /usp_SomeFunction[...], matches /usp_SomeFunction[
    /// </summary>
    [GeneratedRegex(@"/.+?\[")]
    public static partial Regex ParseToProcedureRegex();
}
