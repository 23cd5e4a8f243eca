namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Order-preserving bounded parallelism over awaitable work: items run at most <c>concurrency</c> at a time and
/// the results come back in the input order, so using it changes wall-clock time only — never the output.
/// </summary>
internal static class InOrderParallel
{
    /// <summary>
    /// A bound of 1 yields exactly the sequential execution (the same single task per item, in order, with one
    /// in flight) — which both honors an explicit sequential request and lets a backend refuse overlap.
    /// </summary>
    public static async Task<IReadOnlyList<TResult>> MapAsync<TItem, TResult>(
        IReadOnlyList<TItem> items,
        int concurrency,
        Func<TItem, CancellationToken, Task<TResult>> body,
        CancellationToken cancellationToken)
    {
        // Concurrency below 1 throws before any work starts.
        ArgumentOutOfRangeException.ThrowIfLessThan(concurrency, 1);
        cancellationToken.ThrowIfCancellationRequested();

        // Cancellation is checked before this, so even an empty input throws once cancelled.
        var results = new TResult[items.Count];
        if (items.Count == 0)
            return results;

        // Each index is written by exactly one in-flight body, so the results array never needs synchronization.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(concurrency, items.Count),
            CancellationToken = cancellationToken,
        };
        // A failing body or a cancellation fails the whole call, and no partial results are
        // returned.
        await Parallel.ForEachAsync(Enumerable.Range(0, items.Count), options, async (index, token) =>
            results[index] = await body(items[index], token));
        return results;
    }
}
