/*
 * Builds a process name from core operation names. Each operation is split at its last " в ": the
 * first word before the split counts as a verb and the text after it as a subject. The most common
 * subject is joined to up to three verbs, ranked by how often they occur. When the core is empty
 * or no subject is found, the name falls back to the most frequent entry in the operation counts.
 * It throws when those counts are empty too.
 */
using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// The deterministic, LLM-free process name: sibling cores still say what the process
/// is — the verbs agree across them while the subjects differ — so the core is
/// verbs · subject, the verbs taken by aggregate frequency.
/// </summary>
internal static class HeuristicProcessName
{
    const string WorkspaceSeparator = " в ";
    const int TopVerbCount = 3;

    public static string Of(
        IReadOnlyList<string> core,
        IReadOnlyDictionary<string, int> operationNameCounts)
    {
        if (core.Count == 0)
            return MostFrequentOperation(operationNameCounts);

        var subjects = new FirstSeenCounter<string>();
        var verbs = new FirstSeenCounter<string>();
        foreach (var operation in core)
        {
            // LastIndexOf makes the subject the final segment, so "Open card в list в CRM" yields
            // subject "CRM" and verb "Open".
            var workspaceAt = operation.LastIndexOf(WorkspaceSeparator, StringComparison.Ordinal);
            if (workspaceAt >= 0)
            {
                subjects.Add(operation[(workspaceAt + WorkspaceSeparator.Length)..], 1);
                verbs.Add(FirstWord(operation[..workspaceAt]), 1);
            }
            else
                verbs.Add(FirstWord(operation), 1);
        }

        var subject = subjects.MostCommon();
        if (subject is null)
            return MostFrequentOperation(operationNameCounts);

        // OrderByDescending is stable, so verbs with equal counts keep the order InInsertionOrder
        // gives.
        var topVerbs = verbs.InInsertionOrder
            .OrderByDescending(entry => entry.Value)
            .Take(TopVerbCount)
            .Select(entry => entry.Key);
        return string.Join(", ", topVerbs) + WorkspaceSeparator + subject;
    }

    static string FirstWord(string text)
    {
        var words = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Empty or whitespace-only text has no words, so the text itself is returned as the verb.
        return words.Length == 0 ? text : words[0];
    }

    static string MostFrequentOperation(IReadOnlyDictionary<string, int> operationNameCounts)
    {
        var counter = new FirstSeenCounter<string>();
        foreach (var (name, count) in operationNameCounts)
            counter.Add(name, count);
        return counter.MostCommon()
               ?? throw new ArgumentException("A process without operations cannot be named.", nameof(operationNameCounts));
    }
}
