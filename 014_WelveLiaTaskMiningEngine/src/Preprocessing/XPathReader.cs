using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelveLia.TaskMining.Engine.Preprocessing;

/// <summary>
/// Identifiers read off an <c>XPath</c> string: the window title, the path captions,
/// and the two recorded strings — the <c>xPathSkeleton</c> and the <c>ControlNode</c>.
/// Every step is bounded; nothing is logged.
/// </summary>
internal static class XPathReader
{
    /// <summary>Case-sensitive matching throughout.</summary>
    private const RegexOptions Options = RegexOptions.CultureInvariant;
    private const int NameMaxChars = 48;

    /// <summary>The fallback preprocessed-XPath cap.</summary>
    private const int SkeletonMaxChars = 400;

    // The three pre-processing rewrites applied before the skeleton is cut.
    private static readonly Regex AutomationIdNumber = new(@"@AutomationId='\d+'", Options);
    private static readonly Regex AutomationIdIframe = new(@"@AutomationId='iframe_[a-zA-Z0-9]+'", Options);
    private static readonly Regex AutomationIdEditorInstance = new(@"@AutomationId='mce_\d+_ifr'", Options);

    // An attribute keeps its quoted value only when it is one of these three, or a
    // starts-with(@Name, 'Text') test, which keeps just the literal.
    private static readonly Regex ClassNameAttribute = new(@"@ClassName='([^']*)'", Options);
    private static readonly Regex AutomationIdAttribute = new(@"@AutomationId='([^']*)'", Options);
    private static readonly Regex NameAttribute = new(@"@Name='([^']*)'", Options);
    private static readonly Regex NameStartsWith = new(@"starts-with\(@Name,\s*'([^']*)'", Options);
    private static readonly Regex RootWindowName = new(@"^/Window\[(?=[^\]]*@Name=')[^\]]*?@Name='([^']*)'", Options);
    private static readonly Regex LeafNode = new(@"/([A-Za-z][A-Za-z0-9_-]*)(?:\[(?:'[^']*'|[^\]'])*\])*(?=/|$)", Options);

    // Node-name classifications for the inner-part-of co-occurrence rule.
    private static readonly FrozenSet<string> DecorationNodes = FrozenSet.ToFrozenSet<string>(
        ["Text", "Image", "img", "svg", "i", "span", "b", "label", "Thumb"], StringComparer.Ordinal);
    private static readonly FrozenDictionary<string, FrozenSet<string>> InnerPartOf =
        new Dictionary<string, FrozenSet<string>>
        {
            ["Edit"] = FrozenSet.ToFrozenSet<string>(["ComboBox", "Edit"], StringComparer.Ordinal),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The title inside the first <c>/Window[…@Name='…']/</c>; empty when absent.</summary>
    public static string WindowTitleFromXPath(string xpath) =>
        xpath.Length == 0 ? "" : RootWindowName.Match(xpath) is { Success: true } root ? root.Groups[1].Value.Trim() : "";

    /// <summary>
    /// The parsed form: for each node, its type (the <c>PathComponent</c>) and its bracket-group
    /// strings. A <c>'</c>-quoted value holding a <c>[</c> or <c>]</c> does not open or close a group;
    /// everything is index-bounded.
    /// </summary>
    public static IReadOnlyList<(string NodeType, IReadOnlyList<string> BracketGroups)> XPathNodes(string xpath)
    {
        var nodes = new List<(string, IReadOnlyList<string>)>();
        int at = 0;
        while (at < xpath.Length)
        {
            if (xpath[at] != '/')
            {
                at++;
                continue;
            }
            int start = at + 1;
            int cursor = start;
            // The node name stops at the first character that is not a letter, digit or
            // underscore; a step with no name gets an empty NodeType.
            while (cursor < xpath.Length && (IsAlphanumeric(xpath[cursor]) || xpath[cursor] == '_'))
            {
                cursor++;
            }
            string name = xpath[start..cursor];
            var groups = new List<string>();
            while (cursor < xpath.Length && xpath[cursor] == '[')
            {
                int open = cursor;
                int depth = 0;
                bool quoted = false;
                // Quotes toggle so brackets inside a value are ignored, and depth keeps nested
                // groups whole: [@Name='a]b'] is one group. An unclosed group runs to the end of
                // the string.
                for (; cursor < xpath.Length; cursor++)
                {
                    char symbol = xpath[cursor];
                    if (symbol == '\'')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && symbol == '[')
                    {
                        depth++;
                    }
                    else if (!quoted && symbol == ']' && --depth == 0)
                    {
                        cursor++;
                        break;
                    }
                }
                groups.Add(xpath[open..cursor]);
            }
            nodes.Add((name, groups));
            // cursor starts at at + 1, so the scan always advances.
            at = cursor > at ? cursor : at + 1;
        }
        return nodes;
    }

    /// <summary>The inner-part-of predicate — consecutive outer duplicates count once.</summary>
    public static bool IsPartOfParent(string nodeType, string parentType)
    {
        if (DecorationNodes.Contains(nodeType))
        {
            return true;
        }
        // Decoration nodes count as part of any parent; Edit counts only inside ComboBox or Edit.
        return InnerPartOf.TryGetValue(nodeType, out var parts) && parts.Contains(parentType);
    }

    /// <summary>
    /// One step per node; a bracket group survives when it holds <c>@ClassName</c>,
    /// <c>@AutomationId</c>, or a <c>@Name</c> test whose value is neither a document label nor a
    /// repeat of the previous name.
    /// </summary>
    public static string XPathSkeleton(string xpath, string windowTitle)
    {
        var steps = new List<string>();
        string? previousName = null;
        foreach (var node in XPathNodes(xpath))
        {
            var predicates = new StringBuilder();
            foreach (string group in node.BracketGroups)
            {
                var name = FirstNameMatch(group);
                var className = ClassNameAttribute.Match(group);
                var automationId = AutomationIdAttribute.Match(group);
                var kept = new List<string>();
                if (name.Success)
                {
                    string value = name.Groups[1].Value.Trim();
                    string prefix = TextBudget.Prefix(value, NameMaxChars);
                    // The label test sees the full trimmed value; the repeat test sees the capped
                    // prefix.
                    if (prefix.Length > 0 && !Captions.IsDocumentLabel(value, windowTitle)
                        && !string.Equals(prefix, previousName, StringComparison.Ordinal))
                    {
                        kept.Add($"@Name='{prefix}'");
                    }
                    // Tracks the last name seen whether or not it was kept, so
                    // Pane[@Name='Save']/Button[@Name='Save'] keeps @Name only on the Pane.
                    if (prefix.Length > 0)
                    {
                        previousName = prefix;
                    }
                }
                if (className.Success)
                {
                    kept.Add($"@ClassName='{className.Groups[1].Value}'");
                }
                if (automationId.Success)
                {
                    kept.Add($"@AutomationId='{automationId.Groups[1].Value}'");
                }
                // A group with nothing kept leaves no brackets. Kept parts are always written as
                // Name, ClassName, AutomationId, whatever their order in the source.
                if (kept.Count > 0)
                {
                    predicates.Append('[').Append(string.Join(" and ", kept)).Append(']');
                }
            }
            // A nameless node adds no step, though its groups have already moved previousName.
            if (node.NodeType.Length > 0)
            {
                string step = $"/{node.NodeType}{predicates}";
                // Consecutive identical steps collapse to one.
                if (steps.Count == 0 || !string.Equals(steps[^1], step, StringComparison.Ordinal))
                {
                    steps.Add(step);
                }
            }
        }
        return TruncateKeepLeaf(steps, SkeletonMaxChars);
    }

    /// <summary>
    /// When the skeleton exceeds the cap, whole leading steps are dropped (never one character
    /// in half), keeping the leaf so <c>ControlNode</c> still reads from it.
    /// </summary>
    public static string TruncateKeepLeaf(IReadOnlyList<string> steps, int maxChars)
    {
        var whole = string.Concat(steps);
        if (whole.Length <= maxChars)
        {
            return whole;
        }
        var kept = new List<string>();
        int total = 0;
        // Steps are taken from the leaf upward, and the first one that does not fit stops the
        // walk. With a cap of 400 and step lengths 150, 300, 120, 90, only the last two are kept,
        // 210 characters.
        for (int at = steps.Count - 1; at >= 0; at--)
        {
            if (total + steps[at].Length > maxChars)
            {
                break;
            }
            kept.Add(steps[at]);
            total += steps[at].Length;
        }
        // Only here is a step cut instead of dropped, because the leaf alone exceeds the cap.
        if (kept.Count == 0)
        {
            return TextBudget.Suffix(steps[^1], maxChars);
        }
        kept.Reverse();
        return string.Concat(kept);
    }

    /// <summary>
    /// The <c>Preprocess_XPath</c> value — the three pre-processing rewrites
    /// neutralise volatile automation ids, then the skeleton is built from the result.
    /// </summary>
    public static string PreprocessXPath(string xpath, string windowTitle)
    {
        if (xpath.Length == 0)
        {
            return "";
        }
        // The rewrites run before the skeleton so volatile ids compare equal: @AutomationId='123'
        // becomes '[ID]'. Each pattern must match the whole quoted value.
        string text = AutomationIdNumber.Replace(xpath, "@AutomationId='[ID]'");
        text = AutomationIdIframe.Replace(text, "@AutomationId='[IFRAME]'");
        text = AutomationIdEditorInstance.Replace(text, "@AutomationId='[EDITOR]'");
        return XPathSkeleton(text, windowTitle);
    }

    /// <summary>
    /// Walking the path from the deepest step up, the first step whose group holds
    /// a non-title, non-document-label <c>@Name</c> supplies the caption — it is the first segment when
    /// every later node is an inner-part-of the one before it, else the second segment.
    /// </summary>
    public static (string CaptionSegment1, string CaptionSegment2) PathCaptions(string xpath, string windowTitle)
    {
        if (xpath.Length == 0)
        {
            return ("", "");
        }
        var nodes = XPathNodes(xpath);
        // The path's own title is excluded here, while document labels are judged against the
        // windowTitle argument.
        string title = WindowTitleFromXPath(xpath);
        for (int at = nodes.Count - 1; at >= 0; at--)
        {
            string caption = "";
            foreach (string group in nodes[at].BracketGroups)
            {
                var name = FirstNameMatch(group);
                if (!name.Success)
                {
                    continue;
                }
                string value = name.Groups[1].Value.Trim();
                if (value.Length > 0 && !string.Equals(value, title, StringComparison.Ordinal)
                    && !Captions.IsDocumentLabel(value, windowTitle))
                {
                    caption = TextBudget.Prefix(value, NameMaxChars);
                    break;
                }
            }
            if (caption.Length == 0)
            {
                continue;
            }
            bool justOne = true;
            // Every node below the caption node must be an inner part of its parent.
            // Button[@Name='OK']/Text gives segment 1, and Pane[@Name='Grid']/Button gives segment
            // 2. A caption on the leaf is always segment 1.
            for (int later = at + 1; later < nodes.Count; later++)
            {
                if (!IsPartOfParent(nodes[later].NodeType, nodes[later - 1].NodeType))
                {
                    justOne = false;
                    break;
                }
            }
            return justOne ? (caption, "") : ("", caption);
        }
        return ("", "");
    }

    /// <summary>
    /// The deepest node type, read off the already-built skeleton
    /// (empty skeleton → empty <c>ControlNode</c>).
    /// </summary>
    public static string ControlNode(string xpathSkeleton)
    {
        if (xpathSkeleton.Length == 0)
        {
            return "";
        }
        var matches = LeafNode.Matches(xpathSkeleton);
        // The last match is the deepest node.
        return matches.Count > 0 ? matches[^1].Groups[1].Value : "";
    }

    /// <summary>
    /// The first <c>@Name</c> test inside a bracket group: an exact attribute, else a
    /// <c>starts-with(@Name …)</c> test.
    /// </summary>
    private static Match FirstNameMatch(string group)
    {
        var exact = NameAttribute.Match(group);
        // An exact @Name wins over a starts-with test anywhere in the same group.
        return exact.Success ? exact : NameStartsWith.Match(group);
    }

    /// <summary>The Unicode general category L or N.</summary>
    private static bool IsAlphanumeric(char symbol)
    {
        if (char.IsLetterOrDigit(symbol))
        {
            return true;
        }
        var category = char.GetUnicodeCategory(symbol);
        // char.IsLetterOrDigit covers letters and decimal digits only; this adds the Nl and No
        // number categories.
        return category is UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
    }
}
