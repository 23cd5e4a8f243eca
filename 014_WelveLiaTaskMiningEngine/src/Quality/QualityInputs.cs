using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Quality;

/// <summary>
/// The material the alphabet is judged on.
///
/// <paramref name="Sequences"/> are the tokenized traces as the hashes of their occurrences, in
/// log order. <paramref name="SampleAlphabet"/> is the label of units the report is built on.
/// <paramref name="EventOf"/> is the <b>(ProcessName, Signature)</b> pair for the label's hashes
/// that the key index knows; the application is derived from the process name.
/// <paramref name="Operations"/> are the operations the coverage is measured against.
///
/// <paramref name="MuteLetterCount"/> and <paramref name="MuteOccurrenceShare"/> are taken from the
/// <b>summary as measured</b>.
/// </summary>
public sealed record QualityInputs(
    IReadOnlyList<(long TraceId, IReadOnlyList<string> Hashes)> Sequences,
    IReadOnlyList<AlphabetRow> SampleAlphabet,
    IReadOnlyDictionary<string, (string ProcessName, string Signature)> EventOf,
    IReadOnlyList<Operation> Operations,
    int MuteLetterCount,
    double MuteOccurrenceShare,
    double MinSupport)
{
    /// <summary>
    /// Every trace of <paramref name="log"/> as a sequence of occurrence hashes, in log order, the
    /// label's <see cref="AlphabetRow"/>s, and the events of the label's rows found in
    /// <paramref name="keys"/>.
    /// </summary>
    public static QualityInputs From(
        TokenizedLog log,
        AlphabetTable sampleAlphabet,
        AlphabetSummary summary,
        EventKeyIndex keys,
        IReadOnlyList<Operation> operations,
        double minSupport)
    {
        // UniqueHash is indexed by vocabulary index, so each trace's vocabulary indices map
        // straight to their hashes.
        var hashes = log.Vocabulary.UniqueHash;
        // Traces follow the order of TraceIds. Each trace is copied to an array, so the inputs do
        // not hold the log's own lists.
        var sequences = log.TraceIds
            .Select(traceId => (traceId, (IReadOnlyList<string>)log.SequenceByTrace[traceId]
                .Select(vocabularyIndex => hashes[vocabularyIndex]).ToArray()))
            .ToList();

        var eventOf = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        foreach (var row in sampleAlphabet.Rows)
        {
            // A negative row means the key index does not know the hash. Such rows get no event,
            // so EventOf can have fewer entries than the label.
            if (keys.RowOf(row.UniqueHash) < 0) continue;
            // If a hash appears in several rows, TryAdd keeps the first event instead of throwing.
            eventOf.TryAdd(row.UniqueHash, (keys.ProcessName(row.UniqueHash), keys.Signature(row.UniqueHash)));
        }

        // The mute figures come from the summary, not from counting the rows here.
        return new QualityInputs(sequences, sampleAlphabet.Rows, eventOf, operations,
            summary.MuteLetterCount, summary.MuteOccurrenceShare, minSupport);
    }
}
