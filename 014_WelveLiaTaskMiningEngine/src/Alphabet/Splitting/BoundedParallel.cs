using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

// A Parallel.For over fixed-size chunks whose worker count is pinned by the caller. With one worker, or a
// single chunk, the chunks run in order on the calling thread.
internal static class BoundedParallel
{
    // `body` is handed the half-open index range [from, until) it owns.
    public static void ForChunks(
        int count, int chunkSize, int maxDegreeOfParallelism, CancellationToken cancellationToken,
        Action<int, int> body)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDegreeOfParallelism, 1);
        cancellationToken.ThrowIfCancellationRequested();
        // chunkSize must be positive. A count of 0 gives no chunks, so body is never called.
        // Example: count 10 with chunkSize 4 gives [0,4), [4,8) and [8,10).
        var chunks = (count + chunkSize - 1) / chunkSize;
        if (maxDegreeOfParallelism == 1 || chunks <= 1)
        {
            for (var chunk = 0; chunk < chunks; chunk++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var from = chunk * chunkSize;
                body(from, Math.Min(count, from + chunkSize));
            }
            return;
        }
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism,
            CancellationToken = cancellationToken,
        };
        // Exceptions thrown by body surface here wrapped in AggregateException, while the
        // sequential path above throws them directly.
        Parallel.For(0, chunks, options, chunk =>
        {
            var from = chunk * chunkSize;
            body(from, Math.Min(count, from + chunkSize));
        });
    }
}
