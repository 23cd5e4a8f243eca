/*
 * Turns optimization hypotheses into size-capped history records by keeping at most 50 hypotheses
 * and cutting titles, summaries, next steps, rejection reasons and operation names to fixed
 * character limits.
 */
namespace WelveLia.Services.TaskMining;

internal sealed record OptimizationHypothesisHistoryItem(
    string Title,
    string Kind,
    string WorkloadDirection,
    string Summary,
    IReadOnlyList<string> NextSteps,
    string Status,
    string? RejectionReason,
    IReadOnlyList<OptimizationHistoryOperation> Operations,
    int OperationsOmitted);

internal sealed record OptimizationHistoryOperation(
    string Name,
    string Department);

internal static class OptimizationHypothesisMemory
{
    public const int MaximumHistoryItems = 50;

    public static IEnumerable<OptimizationHypothesisHistoryItem> Describe(IReadOnlyList<OptimizationHypothesis> hypotheses)
    {
        // Keeps the caller's order, so the first 50 survive. Each item keeps at most two next
        // steps and five operations, and OperationsOmitted counts the rest: 8 operations give 5
        // kept and 3 omitted, while 3 give 0. A rejection reason is kept only when the status is
        // exactly "rejected".
        return hypotheses
            .Take(MaximumHistoryItems)
            .Select(hypothesis => new OptimizationHypothesisHistoryItem(
                Shorten(hypothesis.Title, 160),
                hypothesis.Kind,
                hypothesis.WorkloadDirection,
                Shorten(hypothesis.Summary, 500),
                hypothesis.NextSteps.Take(2).Select(step => Shorten(step, 200)).ToArray(),
                hypothesis.Status,
                hypothesis.Status == "rejected" && hypothesis.RejectionReason is not null ? Shorten(hypothesis.RejectionReason, 500) : null,
                hypothesis.Operations.Take(5).Select(operation => new OptimizationHistoryOperation(
                    Shorten(operation.Name, 120),
                    operation.Department)).ToArray(),
                Math.Max(0, hypothesis.Operations.Count - 5)));
    }

    /// <summary>
    /// Returns text whole when it is no longer than limit, else its first limit characters.
    /// </summary>
    private static string Shorten(string text, int limit) => text[..Math.Min(text.Length, limit)];
}
