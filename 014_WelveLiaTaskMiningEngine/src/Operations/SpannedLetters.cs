namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// One letter occurrence of a trace with its event window: a collapsed letter
/// spans from the first to the last event of the occurrences merged into it.
/// </summary>
public readonly record struct SpannedLetter(int Letter, int FirstEvent, int LastEvent);

/// <summary>
/// One contiguous event window inside a trace, by first and last event index.
/// </summary>
public readonly record struct EventWindow(int FirstEvent, int LastEvent);

/// <summary>
/// Letter occurrences of a trace and their collapse: consecutive repeats of a
/// letter merge into one occurrence, then back-to-back repeating blocks of
/// size 2 and 3 fold into their first occurrence.
/// </summary>
public static class SpannedLetters
{
    // event positions that carry no letter
    private const int Noise = -1;

    /// <summary>
    /// A trace's letter occurrences, one per event whose letter is not noise,
    /// each spanning its own event.
    /// </summary>
    public static IReadOnlyList<SpannedLetter> OfTrace(IReadOnlyList<int> letterOfEvent)
    {
        var items = new List<SpannedLetter>();
        for (var i = 0; i < letterOfEvent.Count; i++)
        {
            if (letterOfEvent[i] is not Noise)
            {
                // Event indexes stay those of the input, so noise shows as gaps between FirstEvent
                // values.
                items.Add(new SpannedLetter(letterOfEvent[i], i, i));
            }
        }
        return items;
    }

    /// <summary>
    /// Repeats collapsed with spans: merged occurrences span the union of
    /// their events.
    /// </summary>
    public static IReadOnlyList<SpannedLetter> Collapse(IReadOnlyList<SpannedLetter> items)
    {
        // Empty input returns early because the loop seeds from items[0].
        if (items.Count == 0)
        {
            return [];
        }
        var collapsed = new List<SpannedLetter> { items[0] };
        for (var i = 1; i < items.Count; i++)
        {
            if (items[i].Letter != collapsed[^1].Letter)
            {
                collapsed.Add(items[i]);
                continue;
            }
            // A run of one letter merges into a single occurrence: A on events 3, 4 and 5 becomes
            // A spanning 3 to 5.
            collapsed[^1] = Merge(collapsed[^1], items[i]);
        }
        // repeating blocks of size 2, then 3, fold to one occurrence
        collapsed = CollapseRepeatingBlockSpans(collapsed, 2);
        // A A B A B on events 0 to 4 becomes A(0-1) B(2) A(3) B(4), then A(0-3) B(2-4). Spans of
        // kept letters can overlap after a block fold.
        return CollapseRepeatingBlockSpans(collapsed, 3);
    }

    /// <summary>
    /// Repeats collapsed without spans: ABABA to ABA, ABCABC to ABC.
    /// </summary>
    public static int[] Collapse(IReadOnlyList<int> letters)
    {
        if (letters.Count == 0)
        {
            return [];
        }
        var collapsed = new List<int> { letters[0] };
        for (var i = 1; i < letters.Count; i++)
        {
            if (letters[i] != collapsed[^1])
            {
                collapsed.Add(letters[i]);
            }
        }
        // These are the same steps as the spanned overload, so with CollapseConsecutive the mined
        // letters match the display letters.
        return CollapseRepeatingBlock(CollapseRepeatingBlock(collapsed, 2), 3);
    }

    /// <summary>
    /// Repeating blocks of the given size folded: a block followed right away
    /// by one or more copies of itself is kept once - [ABC][ABC] and
    /// [ABC][ABC][ABC] to [ABC].
    /// </summary>
    internal static int[] CollapseRepeatingBlock(IReadOnlyList<int> letters, int blockSize)
    {
        var collapsed = new List<int>();
        var position = 0;
        while (position < letters.Count)
        {
            // a tail shorter than one block is kept whole
            if (position + blockSize > letters.Count)
            {
                for (var i = position; i < letters.Count; i++)
                {
                    collapsed.Add(letters[i]);
                }
                break;
            }
            // A position that does not repeat emits one letter and moves on by one, so a block is
            // tried at every offset.
            if (!BlockRepeatsAt(letters, position, position + blockSize, blockSize))
            {
                collapsed.Add(letters[position]);
                position++;
                continue;
            }
            // At least one copy follows here, and EndOfRun skips every further copy: [AB][AB][AB]
            // keeps one AB and resumes after the sixth letter.
            for (var i = 0; i < blockSize; i++)
            {
                collapsed.Add(letters[position + i]);
            }
            // the block folds the whole run of repetitions into this occurrence
            position = EndOfRun(letters, position, blockSize);
        }
        return [.. collapsed];
    }

    /// <summary>
    /// The same block fold over spanned letters: each letter of the kept
    /// occurrence spans the union of the matching letters of every repetition.
    /// </summary>
    private static List<SpannedLetter> CollapseRepeatingBlockSpans(List<SpannedLetter> items, int blockSize)
    {
        // Blocks are matched on letters only; spans never affect whether a block repeats.
        var letters = items.Select(item => item.Letter).ToArray();
        var collapsed = new List<SpannedLetter>();
        var position = 0;
        while (position < items.Count)
        {
            if (position + blockSize > items.Count)
            {
                for (var i = position; i < items.Count; i++)
                {
                    collapsed.Add(items[i]);
                }
                break;
            }
            if (!BlockRepeatsAt(letters, position, position + blockSize, blockSize))
            {
                collapsed.Add(items[position]);
                position++;
                continue;
            }
            var runEnd = EndOfRun(letters, position, blockSize);
            for (var i = 0; i < blockSize; i++)
            {
                var merged = items[position + i];
                // j visits the same offset in each later copy. For block size 2 over six items,
                // item 0 merges items 2 and 4.
                for (var j = position + i + blockSize; j < runEnd; j += blockSize)
                {
                    merged = Merge(merged, items[j]);
                }
                collapsed.Add(merged);
            }
            position = runEnd;
        }
        return collapsed;
    }

    private static int EndOfRun(IReadOnlyList<int> symbols, int blockStart, int blockSize)
    {
        var candidateStart = blockStart + blockSize;
        while (BlockRepeatsAt(symbols, blockStart, candidateStart, blockSize))
        {
            candidateStart += blockSize;
        }
        return candidateStart;
    }

    private static bool BlockRepeatsAt(IReadOnlyList<int> symbols, int blockStart, int candidateStart, int blockSize)
    {
        // A copy running past the end does not count, which stops EndOfRun and keeps a short tail
        // whole.
        if (candidateStart + blockSize > symbols.Count)
        {
            return false;
        }
        for (var i = 0; i < blockSize; i++)
        {
            if (symbols[blockStart + i] != symbols[candidateStart + i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The left letter is kept, and callers only merge equal letters. The span is the min-max hull,
    /// so it may cover events of other letters in between.
    /// </summary>
    private static SpannedLetter Merge(SpannedLetter left, SpannedLetter right) =>
        new(left.Letter, Math.Min(left.FirstEvent, right.FirstEvent), Math.Max(left.LastEvent, right.LastEvent));
}
