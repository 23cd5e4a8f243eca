using System.Globalization;
using System.Text.RegularExpressions;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// One-pass template renderer for user-editable prompts. Repeated string replacement would
/// expand placeholder text such as "{name}" inside substituted values.
/// </summary>
internal static partial class PromptFormatting
{
    /// <summary>
    /// "{{" and "}}" are tried before the lone-brace branch, so doubled braces escape. A name must
    /// start with a letter or underscore, so "{1}" falls to the lone-brace branch and fails.
    /// </summary>
    [GeneratedRegex(@"\{\{|\}\}|\{(?<name>[A-Za-z_][A-Za-z0-9_]*)\}|[{}]",
        RegexOptions.CultureInvariant)]
    private static partial Regex Tokens();

    /// <summary>
    /// Valid tokens are exactly {{, }}, or a whole {fieldName}. Any other brace is a template
    /// error by design: a typo must fail loudly instead of becoming part of a prompt.
    /// </summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values)
        => Tokens().Replace(template, match =>
        {
            // Replacement values are never rescanned, so braces inside them stay literal.
            return match.Value switch
            {
                "{{" => "{",
                "}}" => "}",
                _ when match.Groups["name"].Success
                    && values.TryGetValue(match.Groups["name"].Value, out var value) => value,
                _ => throw new FormatException("Invalid or unknown prompt field: " + match.Value)
            };
        });

    /// <summary>Rounded whole percent.</summary>
    public static string Percent(double share)
        => Math.Round(share * 100, MidpointRounding.ToEven)
            .ToString("0", CultureInfo.InvariantCulture) + "%";
}
