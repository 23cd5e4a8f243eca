using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// Activity sequences expressed as letters, under one working alphabet. An
/// activity the alphabet does not know, or knows only as noise, becomes
/// <c>-1</c>. That rule is load-bearing: operation mining counts activities
/// the cluster model <i>kept</i>, not every raw event, and the baseline must
/// use the same rule to be comparable with it.
/// </summary>
public sealed class LetterSequences
{
    /// <summary>
    /// The one value for both an unknown hash and a hash the alphabet knows only as mute, so later
    /// stages cannot tell the two apart.
    /// </summary>
    private const int NoLetter = -1;

    private readonly IReadOnlyDictionary<long, int[]> lettersByTrace;

    private LetterSequences(IReadOnlyDictionary<long, int[]> lettersByTrace)
    {
        this.lettersByTrace = lettersByTrace;
        // Ascending by id whatever order the traces were added in, so two sequences built from the
        // same traces list them alike.
        TraceIds = [.. lettersByTrace.Keys.Order()];
    }

    public IReadOnlyList<long> TraceIds { get; }

    /// <summary>The letters of one trace, or <see cref="System.Collections.Generic.KeyNotFoundException"/>.</summary>
    public int[] LettersOf(long traceId) => lettersByTrace[traceId];

    /// <summary>Sequences read from a tokenized log.</summary>
    public static LetterSequences From(TokenizedLog log, AlphabetTable alphabet)
    {
        var rows = alphabet.Rows.Select(row => (row.UniqueHash, row.ClusterId, row.IsMute));
        var letterOf = LetterOfHash(rows);

        // One lookup per vocabulary entry rather than one per event; the
        // vocabulary is small and the per-trace loop below reads it in order.
        var vocabulary = log.Vocabulary.UniqueHash;
        var letterOfVocabularyIndex = new int[vocabulary.Count];
        for (var index = 0; index < vocabulary.Count; index++)
        {
            letterOfVocabularyIndex[index] = letterOf.GetValueOrDefault(vocabulary[index], NoLetter);
        }

        var lettersByTrace = new Dictionary<long, int[]>();
        foreach (var traceId in log.TraceIds)
        {
            // Add throws on a trace id that appears twice, and the lookup throws if a listed trace
            // has no sequence.
            lettersByTrace.Add(
                traceId,
                [.. log.SequenceByTrace[traceId].Select(vocabularyIndex => letterOfVocabularyIndex[vocabularyIndex])]);
        }

        return new LetterSequences(lettersByTrace);
    }

    /// <summary>
    /// Sequences already expressed as hashes — the baseline's input, which was
    /// computed from the same tokens and must not drift from this path.
    /// </summary>
    public static LetterSequences From(
        IReadOnlyList<(long TraceId, IReadOnlyList<string> Hashes)> sequences,
        IReadOnlyDictionary<string, (int ClusterId, bool IsMute)> alphabet)
    {
        var letterOf = LetterOfHash(
            alphabet.Select(entry => (entry.Key, entry.Value.ClusterId, entry.Value.IsMute)));

        var lettersByTrace = new Dictionary<long, int[]>();
        foreach (var (traceId, hashes) in sequences)
        {
            // A trace id repeated in the input throws here rather than silently replacing the
            // earlier sequence.
            lettersByTrace.Add(traceId, [.. hashes.Select(hash => letterOf.GetValueOrDefault(hash, NoLetter))]);
        }

        return new LetterSequences(lettersByTrace);
    }

    private static Dictionary<string, int> LetterOfHash(IEnumerable<(string Hash, int ClusterId, bool IsMute)> rows)
    {
        // Hashes match byte for byte, with no case or culture folding.
        var letterOfHash = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (hash, clusterId, isMute) in rows)
        {
            // Mute rows never enter the map, so their hashes fall through to NoLetter. A mute row
            // also cannot remove an earlier non-mute mapping for the same hash.
            if (!isMute)
            {
                // If a hash appears in more than one non-mute row, the last row's cluster wins.
                letterOfHash[hash] = clusterId;
            }
        }

        return letterOfHash;
    }
}
