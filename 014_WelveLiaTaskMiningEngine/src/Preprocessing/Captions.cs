namespace WelveLia.TaskMining.Engine.Preprocessing;

using System.Text.RegularExpressions;

/// <summary>
/// Normalisation of captured control labels and window titles. Both are
/// raw desktop strings; they are reduced to what they read as before
/// they are matched against each other.
/// </summary>
internal static class Captions
{
    private const RegexOptions Options = RegexOptions.CultureInvariant;

    /// <summary>How many characters two titles must share before one of
    /// them may stand for the other: shorter labels match on
    /// equality alone, so a bare name mentioned in passing is never
    /// reported as a document indicator.</summary>
    private const int WindowTitleMinSubstring = 8;

    /// <summary>
    /// Fewest characters a mixed-case identifier may have and still be
    /// read as markup. A three-letter toolbar code has the same shape,
    /// so the floor keeps it.
    /// </summary>
    private const int ClassNameMinChars = 6;

    /// <summary>A page counter in front of a window title.</summary>
    private static readonly Regex TitleCounter = new(
        @"^\s*(?:\(\d+\)|\d+\s*·)\s*", Options);

    /// <summary>
    /// The host name a browser appends to its own window caption, as it
    /// ties the title to the process that draws it.
    /// </summary>
    private static readonly Regex TitleBrowserTail = new(
        @"\s*[—-]\s*(?:Яндекс Браузер|Google Chrome|Mozilla Firefox|Microsoft\b.*Edge)\s*$",
        Options);

    /// <summary>The same host name where the page title is sought.</summary>
    private static readonly Regex BrowserChrome = new(
        @"[—-]\s*(?:Google Chrome|Яндекс Браузер|Mozilla Firefox|Microsoft\b[^']*?Edge)",
        Options);

    /// <summary>Яндекс Браузер speaks of a tab by its title; the rest is
    /// its localisation.</summary>
    private static readonly Regex BrowserPin = new(
        @"Вкладка\s.+\sзакреплена", Options);

    /// <summary>Zero-width separators the pages slip in between
    /// bullets, which reads as a gap where the eye sees none.</summary>
    private static readonly Regex InvisibleChars = new(
        @"[\u200B-\u200F\u2060\uFEFF]", Options);

    /// <summary>Non-breaking and other lookalikes of a plain
    /// space.</summary>
    private static readonly Regex SpaceLookalikes = new(
        @"[\u00A0\u2007\u202F]", Options);

    /// <summary>Caption that is a fragment of a stylesheet rather than
    /// text.</summary>
    private static readonly Regex MarkupSelector = new(
        @"^[.#][A-Za-z0-9_-]", Options);

    private static readonly Regex Cyrillic = new(@"[А-Яа-яЁё]", Options);
    private static readonly Regex ClassName = new(
        @"^[A-Za-z][A-Za-z0-9]*$", Options);
    private static readonly Regex ClassNameCaseShift = new(
        "[a-z][A-Z]", Options);
    private static readonly Regex Whitespace = new(@"\s+", Options);

    /// <summary>A segment of the lineage that carries a name
    /// (<c>@Name='…'</c>).</summary>
    private static readonly Regex SignatureName = new(
        @"@Name='([^']*)'", Options);

    /// <summary>Lower-cases and collapses whitespace the way a window
    /// title is matched: case is not part of whether one title describes
    /// the document another still shows.</summary>
    /// <param name="text">Raw title.</param>
    /// <returns>Normalised title; empty when nothing remains.</returns>
    public static string NormalizeWindow(string text)
    {
        return CollapseWhitespace(text).ToLowerInvariant();
    }

    /// <summary>
    /// Whether a control label is how its window names itself: the title
    /// exactly, or the title growing by a name where a counter or a
    /// document name is added. Vacuous labels match nothing, and a short
    /// label is not taken as a title it happens to sit inside.
    /// </summary>
    /// <param name="name">Control label.</param>
    /// <param name="windowTitle">Title of the window the control came
    /// from.</param>
    /// <returns>True when both denote the same window.</returns>
    public static bool IsWindowTitle(string name, string windowTitle)
    {
        if (name.Length == 0 || windowTitle.Length == 0)
        {
            return false;
        }
        var label = NormalizeWindow(name);
        var title = NormalizeWindow(windowTitle);
        // This is checked again after normalising because a whitespace-only string collapses to
        // empty. An empty label would be contained in every title below.
        if (label.Length == 0 || title.Length == 0)
        {
            return false;
        }
        if (string.Equals(label, title, StringComparison.Ordinal))
        {
            return true;
        }
        // Containment counts only when the contained side has at least WindowTitleMinSubstring
        // characters. "report" (6) inside "quarterly report" does not match, while "quarterly
        // report" inside a longer title does.
        if (label.Length >= WindowTitleMinSubstring
            && title.Contains(label, StringComparison.Ordinal))
        {
            return true;
        }
        // The same rule runs the other way, for a label that is the title grown by a counter or a
        // document name.
        if (title.Length >= WindowTitleMinSubstring
            && label.Contains(title, StringComparison.Ordinal))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a control label names a document or window rather than an
    /// action: a browser window caption, the Yandex Browser pinned-tab
    /// notice, or a label that is how its own window names itself.
    /// </summary>
    /// <param name="name">Control label.</param>
    /// <param name="windowTitle">Title of the window the control came
    /// from.</param>
    /// <returns>True when the label may be the title or document name of
    /// another view of the same window.</returns>
    public static bool IsDocumentLabel(string name, string windowTitle)
    {
        if (name.Length == 0)
        {
            return false;
        }
        // The browser patterns are not anchored and are tried before the title comparison. Such a
        // label counts as a document label whatever window it came from, even when windowTitle is
        // empty.
        if (BrowserChrome.IsMatch(name) || BrowserPin.IsMatch(name))
        {
            return true;
        }
        return IsWindowTitle(name, windowTitle);
    }

    /// <summary>
    /// Title a fingerprint carries: counters and browser-chrome tails
    /// removed, so the part that survives names the process rather than
    /// the current page number or the host the page runs in.
    /// </summary>
    /// <param name="windowTitle">Captured title.</param>
    /// <returns>Normalised title; empty when nothing remains.</returns>
    public static string NormalizeTarget(string windowTitle)
    {
        if (windowTitle.Length == 0)
        {
            return "";
        }
        // Unlike NormalizeWindow, case is kept here. Only a leading counter and a trailing browser
        // name are removed.
        var stripped = TitleCounter.Replace(windowTitle, "");
        stripped = TitleBrowserTail.Replace(stripped, "");
        return CollapseWhitespace(stripped);
    }

    /// <summary>
    /// The caption a control carries, reduced to what it reads as.
    /// Non-breaking space and its lookalikes turn to a plain one,
    /// invisible characters are dropped and whitespace collapses, so two
    /// readings of the same label print alike; a caption that is a
    /// stylesheet fragment, or a mixed-case identifier, reads as nothing.
    /// </summary>
    public static string UsableCaption(string caption)
    {
        // The entity is written out as text, so it must be replaced here; the character classes
        // below do not see it as a space.
        var s = caption.Replace("&nbsp;", " ", StringComparison.Ordinal);
        s = SpaceLookalikes.Replace(s, " ");
        // These are format characters, not whitespace, so the collapse on the next line would
        // leave them in place. They are removed rather than turned into spaces, so "a", a
        // zero-width space and "b" read as "ab".
        s = InvisibleChars.Replace(s, "");
        s = Whitespace.Replace(s, " ").Trim();
        if (s.Length == 0)
        {
            return "";
        }
        // Any Cyrillic letter keeps the caption. Text that merely starts with a dot or a hash and
        // reads in Russian survives.
        if (MarkupSelector.IsMatch(s) && !Cyrillic.IsMatch(s))
        {
            return "";
        }
        // This drops a single ASCII word of six or more characters with a lower-to-upper case
        // shift, such as "gridMain". "Save" has no shift and "txtA" is too short, so both stay.
        if (s.Length >= ClassNameMinChars && ClassName.IsMatch(s)
            && ClassNameCaseShift.IsMatch(s))
        {
            return "";
        }
        return s;
    }

    /// <summary>
    /// The skeleton with the signature made a wildcard: the last named
    /// segment whose name is not the window title is taken, and it is
    /// replaced only when its name is the signature.
    /// </summary>
    /// <param name="xpathSkeleton">XPath skeleton within a window.</param>
    /// <param name="signature">Identifier the capturer used as a name
    /// when it had nothing else.</param>
    /// <returns>The skeleton with that name made a wildcard, when one
    /// stands; empty otherwise.</returns>
    public static string SignatureSlot(string xpathSkeleton, string signature)
    {
        if (xpathSkeleton.Length == 0 || signature.Length == 0)
        {
            return "";
        }
        var title = XPathReader.WindowTitleFromXPath(xpathSkeleton);
        var matches = SignatureName.Matches(xpathSkeleton);
        // The scan runs from the end. Only the last named segment that is not the window title
        // decides, and an earlier segment carrying the signature is never used.
        for (var index = matches.Count - 1; index >= 0; index--)
        {
            var match = matches[index];
            // The name is trimmed for comparison, but the replacement below spans the whole
            // untrimmed match, quotes included.
            var name = match.Groups[1].Value.Trim();
            if (name.Length == 0 || string.Equals(name, title, StringComparison.Ordinal))
            {
                continue;
            }
            if (!string.Equals(name, signature, StringComparison.Ordinal))
            {
                return "";
            }
            return string.Concat(
                xpathSkeleton.AsSpan(0, match.Index),
                "@Name='*'",
                xpathSkeleton.AsSpan(match.Index + match.Length));
        }
        return "";
    }

    /// <summary>
    /// The place a recorded caption is keyed on before it may be
    /// transferred: the skeleton with its signature made a wildcard where
    /// one stands, the lineage otherwise. Two recordings of the same
    /// affordance must meet on it while the captions they carry may read
    /// differently.
    /// </summary>
    /// <param name="xpathSkeleton">XPath skeleton within a window.</param>
    /// <param name="signature">Identifier substituted where a name is
    /// wanting.</param>
    /// <returns>The place, prefixed so it cannot collide with a window
    /// title.</returns>
    public static string CaptionPlace(string xpathSkeleton, string signature)
    {
        var transferred = SignatureSlot(xpathSkeleton, signature);
        // An empty skeleton, or an empty signature, still yields a non-empty place, "content:"
        // followed by the skeleton.
        return transferred.Length > 0 ? transferred : "content:" + xpathSkeleton;
    }

    internal static string CollapseWhitespace(string text)
    {
        // A null separator splits on every Unicode whitespace character. Dropping empty entries
        // also trims both ends, and whitespace-only input gives an empty string.
        return string.Join(
            ' ',
            text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
