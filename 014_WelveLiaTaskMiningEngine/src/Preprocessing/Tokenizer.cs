using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Engine.Preprocessing;

/// <summary>
/// The vocabulary — distinct <c>(EventHash, EventText)</c> pairs in first-seen order, and the
/// per-trace token sequences. "The vocabulary is empty" is NO_EVENTS.
/// </summary>
public sealed record TokenizedLog(
    Vocabulary Vocabulary,
    IReadOnlyList<long> TraceIds,
    IReadOnlyDictionary<long, int[]> SequenceByTrace);

/// <summary>
/// Each distinct <c>(EventHash, EventText)</c> pair gets the next free token, in first-seen
/// order; the events sequence carries its vocabulary token; traces are ordered by
/// <c>(TraceId, EventIndex)</c>.
/// </summary>
public static class Tokenizer
{
    public static TokenizedLog Run(PreprocessedEvents events, CancellationToken cancellationToken)
    {
        // Token-per-first-seen-pair, keyed by the row's interned EventHash code, so no string
        // hashing per distinct event.
        var tokenOfCodes = new int[events.EventHash.Values.Count];
        // -1 marks a code with no token yet; tokens start at 0.
        Array.Fill(tokenOfCodes, -1);
        var vocabularyHashes = new StringColumnBuilder();
        var vocabularyTexts = new StringColumnBuilder();
        var tokenOfRow = new int[events.Count];
        int vocabularySize = 0;
        for (int row = 0; row < events.Count; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            int code = events.EventHash.CodeAt(row);
            if (tokenOfCodes[code] < 0)
            {
                // The token is the vocabulary index, since hashes and texts are appended in step:
                // codes met as 5, 2, 5 become tokens 0, 1, 0. A later row with the same hash
                // reuses the token, and its text is not added.
                tokenOfCodes[code] = vocabularySize++;
                vocabularyHashes.Add(events.EventHash[row]);
                vocabularyTexts.Add(events.EventText[row]);
            }
            tokenOfRow[row] = tokenOfCodes[code];
        }
        var vocabulary = new Vocabulary(vocabularyHashes.Build(), vocabularyTexts.Build());

        // Ordered by (TraceId, EventIndex); the sequence is built per trace from this ordering.
        int[] ordered = RowOrder.Stable(events.TraceIds, row => events.EventIndexes[row], cancellationToken);
        var sequences = new Dictionary<long, int[]>();
        for (int at = 0; at < ordered.Length;)
        {
            cancellationToken.ThrowIfCancellationRequested();

            long traceId = events.TraceIds[ordered[at]];
            int end = at;
            // The rows of one trace are adjacent only because ordered is sorted by TraceId first;
            // otherwise a trace would be met twice and Dictionary.Add would throw.
            while (end < ordered.Length && events.TraceIds[ordered[end]] == traceId)
            {
                end++;
            }
            sequences.Add(traceId, [.. ordered[at..end].Select(row => tokenOfRow[row])]);
            at = end;
        }

        // "In ascending TraceId order" — kept on the model so every consumer sees traces
        // in the same order with no re-sort.
        var traceIds = sequences.Keys.ToList();
        // Dictionary key order is not sorted order.
        traceIds.Sort();
        return new TokenizedLog(vocabulary, traceIds, sequences);
    }
}
