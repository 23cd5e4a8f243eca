/*
 * Text scrubbing helpers for event data. ScrubPii replaces emails, URLs, long hex runs, GUIDs,
 * dates and long numbers with placeholder tokens and collapses whitespace. NormalizeProcessName
 * masks encoded runs, the numbers in key-like tokens and long tokens that contain digits.
 * TrimControlContent shortens control text at a word boundary, and Md5Hex gives a lowercase hex
 * digest of the UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveLia.TaskMining.Engine.Preprocessing;

internal static class PiiScrubber
{
    private const RegexOptions Options = RegexOptions.CultureInvariant;
    private const int ContentMaxChars = 60;

    private static readonly Regex Email = new(@"[\w.\-]+@[\w.\-]+\.\w+", Options);
    private static readonly Regex UrlNumberSegment = new(@"(?<=[/=&?])\d+(?=[/?#&.\s]|$)", Options);
    private static readonly Regex Url = new(@"https?://\S+", Options);
    private static readonly Regex HashedInput = new(@"\b[0-9a-fA-F]{32,}\b", Options);
    private static readonly Regex Guid = new(
        @"\b[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}\b", Options);
    private static readonly Regex DayFirstDate = new(@"\b\d{1,2}[./\-]\d{1,2}[./\-]\d{2,4}\b", Options);
    private static readonly Regex IsoDate = new(@"\b\d{4}-\d{2}-\d{2}\b", Options);
    private static readonly Regex LongNumber = new(@"\b\d{6,}\b", Options);
    private static readonly Regex Whitespace = new(@"\s+", Options);
    private static readonly Regex ProcessLongToken = new(@"[A-Za-z0-9_-]{20,}", Options);
    private static readonly Regex UrlEncodedRun = new(@"(?:%[0-9A-Fa-f]{2}){3,}", Options);
    private static readonly Regex IssueKey = new(@"\b([A-Za-z]{2,})-\d+\b", Options);

    public static string ScrubPii(string rawText)
    {
        if (rawText.Length == 0)
        {
            return string.Empty;
        }

        // LongNumber runs after the hash, GUID and date patterns, so digits already matched by
        // those get their own token rather than <NUM>.
        var text = Email.Replace(rawText, "<EMAIL>");
        text = UrlNumberSegment.Replace(text, "<NUM>");
        text = Url.Replace(text, "<URL>");
        text = HashedInput.Replace(text, "<HASHED>");
        text = Guid.Replace(text, "<GUID>");
        text = DayFirstDate.Replace(text, "<DATE>");
        text = IsoDate.Replace(text, "<DATE>");
        text = LongNumber.Replace(text, "<NUM>");
        return Whitespace.Replace(text, " ").Trim();
    }

    public static string NormalizeProcessName(string processName)
    {
        if (processName.Length == 0)
        {
            return processName;
        }

        var name = UrlEncodedRun.Replace(processName, "<ENC>");
        // Example: "PROJ-1234 notes" becomes "PROJ-<NUM> notes"; the angle brackets are outside
        // the long-token class, so ProcessLongToken cannot match across them.
        name = IssueKey.Replace(name, "$1-<NUM>");
        return ProcessLongToken.Replace(name, MaskLongId);
    }

    public static string TrimControlContent(string rawContent)
    {
        if (rawContent.Length == 0)
        {
            return string.Empty;
        }

        var trimmed = rawContent.Trim();
        if (trimmed.Length <= ContentMaxChars)
        {
            return trimmed;
        }

        var shortened = TextBudget.Prefix(trimmed, ContentMaxChars);
        var boundary = shortened.LastIndexOf(' ');
        // Example: an 80-character text whose 60-character prefix has its last space at index 45
        // returns 45 characters; if there is no space after index 30, the whole prefix is
        // returned.
        return boundary > 30 ? shortened[..boundary] : shortened;
    }

    public static string Md5Hex(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Tokens of 20 or more letters, digits, underscores or hyphens are masked only when they
    /// contain a digit, so long plain words stay readable.
    /// </summary>
    private static string MaskLongId(Match match) =>
        match.Value.Any(char.IsDigit) ? "<ID>" : match.Value;
}
