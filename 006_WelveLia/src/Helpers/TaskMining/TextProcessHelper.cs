/*
 * Normalizes window and process text into comparable patterns. Text is lowercased and trimmed,
 * control characters are removed, and GUIDs, e-mail addresses and digit runs are replaced by fixed
 * placeholders. A process change counts as a host change when the current name is a well-formed
 * absolute URL and the previous one parses as an absolute URI.
 */
using System.Text.RegularExpressions;

namespace WelveLia.Helpers.TaskMining;

public static partial class TextProcessHelper
{
    public static bool ProcessChanged(string? currentProcessName, string? previousProcessName)
    {
        // If either side is not a URL, the check falls back to an exact string comparison.
        if (Uri.IsWellFormedUriString(currentProcessName, UriKind.Absolute) &&
            Uri.TryCreate(currentProcessName, UriKind.Absolute, out var uriA) &&
            Uri.TryCreate(previousProcessName, UriKind.Absolute, out var uriB))
        {
            return uriA.Host != uriB.Host;
        }

        return currentProcessName != previousProcessName;
    }

    public static string? NormalizeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Lowercasing first lets the GUID pattern, which only lists lowercase hex, match uppercase
        // GUIDs.
        text = text.ToLower().Trim();
        text = SpecialCharsRegex().Replace(text, string.Empty);
        // GUIDs are replaced before digit runs. Otherwise the digit pass would break them into
        // several placeholders, and the GUID pattern would no longer match.
        text = GuidRegex().Replace(text, "<x>");
        text = MailRegex().Replace(text, "mail@mail.com");
        text = DigitRegex().Replace(text, "<x>");

        return text;
    }

    public static string? NormalizeProcess(string? processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return processName;
        }

        // Everything from the first "?" onward is dropped, so query strings do not create distinct
        // process names.
        var trimmed = processName.Split("?")[0];

        return NormalizeText(trimmed);
    }


    [GeneratedRegex(@"[\r\n\t\b]")]
    private static partial Regex SpecialCharsRegex();

    [GeneratedRegex(@"[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}")]
    private static partial Regex GuidRegex();

    [GeneratedRegex(@"\d+")]
    private static partial Regex DigitRegex();

    [GeneratedRegex(@"[\w\.-]+@[\w\.-]+(?:\.[\w]+)+")]
    private static partial Regex MailRegex();

    [GeneratedRegex(@"\s\s+")]
    public static partial Regex SpacesRegex();

    /// <summary>
    /// Matches the literal mask tokens "&lt;*&gt;" and "&lt;\*&gt;".
    /// </summary>
    [GeneratedRegex(@"<\\?\*>")]
    public static partial Regex MaskParamRegex();
}
