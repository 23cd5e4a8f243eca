using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Occurrence counts of events over the traces of the process instances.</summary>
public static class OccurrenceCounts
{
    /// <summary>Counts the occurrences of the events in all traces.</summary>
    /// <param name="log">Tokenized log.</param>
    /// <returns>Counts of events over all traces, keyed by event hash.</returns>
    public static IReadOnlyDictionary<string, int> ByHash(
        Engine.Preprocessing.TokenizedLog log, CancellationToken cancellationToken)
    {
        // Indexed by vocabulary code, so every code in a sequence must be below the vocabulary
        // size.
        int[] counts = new int[log.Vocabulary.UniqueHash.Count];
        int work = 0;
        foreach (long id in log.TraceIds)
        {
            int[] sequence = log.SequenceByTrace[id];
            DistinctRows.CheckCancellation(work++, cancellationToken);
            foreach (int code in sequence) counts[code]++;
        }
        cancellationToken.ThrowIfCancellationRequested();
        Dictionary<string, int> byHash = new(StringComparer.Ordinal);
        // Every vocabulary hash gets an entry, 0 when it is never in a trace; a repeated hash
        // keeps the count of its last code.
        for (int code = 0; code < counts.Length; code++) byHash[log.Vocabulary.UniqueHash[code]] = counts[code];
        return byHash;
    }
}
