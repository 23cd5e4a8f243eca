using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>Which vocabulary token ids the user actually spoke — the <c>uniqueHash</c>es of the alphabet table's non-noise, non-mute rows.</summary>
internal static class SpeakingEvents
{
    private const int Noise = -1;

    /// <summary>Maps each token to whether the user spoke its unique text, per trace.</summary>
    /// <param name="log">The tokenized log (per-trace unique-id sequences + vocabulary).</param>
    /// <param name="alphabet">The alphabet table (clusters + mute flags).</param>
    /// <returns>Every known trace mapped to a per-event flags array, parallel to that trace's event positions.</returns>
    public static IReadOnlyDictionary<long, bool[]> ByTrace(TokenizedLog log, AlphabetTable alphabet)
    {
        // Despite its name, this set holds the hashes of rows that are neither noise nor mute.
        // Those are the ones counted as spoken.
        HashSet<string> muteHashes = new(StringComparer.Ordinal);
        foreach (AlphabetRow row in alphabet.Rows)
        {
            if (row.ClusterId != Noise && !row.IsMute)
            {
                muteHashes.Add(row.UniqueHash);
            }
        }

        // Flags are resolved once per vocabulary token, so each event below is a single array
        // lookup.
        bool[] spokenToken = new bool[log.Vocabulary.UniqueHash.Count];
        for (int token = 0; token < spokenToken.Length; token++)
        {
            spokenToken[token] = muteHashes.Contains(log.Vocabulary.UniqueHash[token]);
        }

        Dictionary<long, bool[]> byTrace = new();
        foreach (long traceId in log.TraceIds)
        {
            // Each trace id in TraceIds must have a sequence, and every token in it must be a
            // valid vocabulary index.
            int[] sequence = log.SequenceByTrace[traceId];
            bool[] flags = new bool[sequence.Length];
            for (int position = 0; position < sequence.Length; position++)
            {
                // The flags array runs parallel to the trace's event positions, which is how
                // WindowTransparency indexes it.
                flags[position] = spokenToken[sequence[position]];
            }

            byTrace.Add(traceId, flags);
        }

        return byTrace;
    }
}
