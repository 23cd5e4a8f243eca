/*
 * Keeps or drops whole traces by case id against include and exclude sets, and builds an
 * order-independent fingerprint of a case set.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Restricts traces to include/exclude OCEL cases/objects before downstream intelligence tools.
/// </summary>
internal static class CaseTraceFilter
{
    public static IReadOnlyList<EventTrace> Apply(
        IReadOnlyList<EventTrace>? traces,
        IReadOnlySet<string>? includeCases,
        IReadOnlySet<string>? excludeCases)
    {
        // A null list becomes an empty one; when neither set has members, the input list itself is
        // returned.
        if (traces is null || traces.Count == 0)
        {
            return traces ?? [];
        }

        var hasInclude = includeCases is { Count: > 0 };
        var hasExclude = excludeCases is { Count: > 0 };
        if (!hasInclude && !hasExclude)
        {
            return traces;
        }

        // A case in both sets is dropped: include {c1, c2} with exclude {c2} keeps only c1.
        return traces
            .Where(trace =>
                (!hasInclude || includeCases!.Contains(trace.CaseId)) &&
                (!hasExclude || !excludeCases!.Contains(trace.CaseId)))
            .ToList();
    }

    public static string Fingerprint(IReadOnlySet<string>? cases)
    {
        if (cases is null || cases.Count == 0)
        {
            return string.Empty;
        }

        return string.Join('|', cases.OrderBy(caseId => caseId, StringComparer.Ordinal));
    }
}
