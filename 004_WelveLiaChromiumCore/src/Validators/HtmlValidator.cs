/*
 * Throws ArgumentException when an HTML string contains any listed tag, opening or closing, or an
 * on-prefixed attribute assignment inside a tag. Null or empty input passes unchecked.
 */
using System.Text.RegularExpressions;

namespace WelveLia.ChromiumCore.Validators;

public static class HtmlValidator
{
    private static readonly string[] DangerousTags =
    [
        "script", "iframe", "object", "embed", "applet", "link",
        "base", "frame", "frameset", "noframes", "audio", "video",
        "source", "track", "math", "svg", "style", "meta"
    ];

    public static void Validate(string html)
    {
        if (string.IsNullOrEmpty(html)) return;

        foreach (var tag in DangerousTags)
        {
            if (ContainsTag(html, tag))
                throw new ArgumentException($"Dangerous HTML tag detected: <{tag}>. Only safe static HTML is allowed.");
        }

        // Matches "on" plus word characters and "=" after whitespace, a slash or a quote inside a
        // tag, as in <img src=x onerror=run()>.
        if (Regex.IsMatch(html, @"<[^>]*[\s/""']on\w+\s*=", RegexOptions.IgnoreCase))
            throw new ArgumentException("Dangerous HTML event handler attribute detected. Only safe static HTML is allowed.");
    }

    private static bool ContainsTag(string html, string tagName)
    {
        // Word boundaries make "<Script " match but not "<scriptx", and the match ignores case.
        var pattern = @"<[/]?\b" + Regex.Escape(tagName) + @"\b";
        return Regex.IsMatch(html, pattern, RegexOptions.IgnoreCase);
    }
}
