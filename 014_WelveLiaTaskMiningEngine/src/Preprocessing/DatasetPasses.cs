/*
 * Two passes over parallel event columns, both keyed by an ordinal (application, slot-or-place)
 * pair through PairComparer. DropContainerSignatures blanks a row's signature when its slot holds
 * only one distinct signature. LabelCaptions marks which rows with a signature are labels rather
 * than entries of a list-like place. Each method first gathers per-key sets and counts in one
 * loop, then decides row by row in a second loop, polling cancellation on the DistinctRows
 * cadence.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelveLia.TaskMining.Engine.Preprocessing;

internal static class DatasetPasses
{
    /// <summary>
    /// A place counts as a list slot only when it has more than this many distinct signatures and
    /// also fewer than ListSlotMaxRepeats rows per distinct signature on average.
    /// </summary>
    internal const int ListSlotMinCaptions = 20;
    internal const double ListSlotMaxRepeats = 10;

    public static string[] DropContainerSignatures(
        IReadOnlyList<string> signatures,
        IReadOnlyList<string> slots,
        IReadOnlyList<string> applications,
        CancellationToken cancellationToken)
    {
        RequireSameLength(signatures.Count, slots.Count, applications.Count);
        var result = new string[signatures.Count];
        var slotOwners = new Dictionary<(string Application, string Slot), HashSet<string>>(PairComparer.Instance);
        for (var row = 0; row < signatures.Count; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            result[row] = signatures[row];
            // Rows with no slot are never grouped, so they keep their signature unchanged.
            if (slots[row].Length == 0)
            {
                continue;
            }

            var slotKey = (applications[row], slots[row]);
            if (!slotOwners.TryGetValue(slotKey, out var owners))
            {
                owners = new HashSet<string>(StringComparer.Ordinal);
                slotOwners[slotKey] = owners;
            }

            // An empty signature is added like any other, so it counts toward its slot's distinct
            // total.
            owners.Add(signatures[row]);
        }

        for (var row = 0; row < result.Length; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            // Every row with a non-empty slot was grouped in the first loop, so this lookup always
            // finds its key. Example: slot (app, S) seen with signatures A, A, A gives a set of
            // size 1, so all three rows become empty; A, B gives size 2, so both rows keep theirs.
            if (slots[row].Length != 0 && slotOwners[(applications[row], slots[row])].Count == 1)
            {
                result[row] = string.Empty;
            }
        }

        return result;
    }

    public static bool[] LabelCaptions(
        IReadOnlyList<string> signatures,
        IReadOnlyList<string> places,
        IReadOnlyList<string> applications,
        CancellationToken cancellationToken)
    {
        RequireSameLength(signatures.Count, places.Count, applications.Count);
        var captionCounts = new Dictionary<(string Application, string Place), int>(PairComparer.Instance);
        var signaturesPerPlace = new Dictionary<(string Application, string Place), HashSet<string>>(PairComparer.Instance);
        for (var row = 0; row < signatures.Count; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            // Rows without a signature take no part in the counts and stay false in the result.
            if (signatures[row].Length == 0)
            {
                continue;
            }

            var key = (applications[row], places[row]);
            captionCounts[key] = captionCounts.GetValueOrDefault(key) + 1;
            if (!signaturesPerPlace.TryGetValue(key, out var distinct))
            {
                distinct = new HashSet<string>(StringComparer.Ordinal);
                signaturesPerPlace[key] = distinct;
            }

            distinct.Add(signatures[row]);
        }

        var isLabel = new bool[signatures.Count];
        for (var row = 0; row < isLabel.Length; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            if (signatures[row].Length == 0)
            {
                continue;
            }

            var key = (applications[row], places[row]);
            var distinctCount = signaturesPerPlace[key].Count;
            // Example: 50 distinct signatures over 200 rows average 4 repeats, under 10, so the
            // place is a list slot and its rows are not labels; 15 distinct signatures never pass
            // the threshold, so those rows are labels.
            var isListSlot = distinctCount > ListSlotMinCaptions &&
                (double)captionCounts[key] / distinctCount < ListSlotMaxRepeats;
            isLabel[row] = !isListSlot;
        }

        return isLabel;
    }

    private static void RequireSameLength(int signatures, int others, int applications)
    {
        if (signatures != others || signatures != applications)
        {
            throw new ArgumentException("Колонки датасета должны быть одной длины.");
        }
    }

    private sealed class PairComparer : IEqualityComparer<(string Application, string Place)>
    {
        public static readonly PairComparer Instance = new();

        public bool Equals((string Application, string Place) left, (string Application, string Place) right) =>
            string.Equals(left.Application, right.Application, StringComparison.Ordinal) &&
            string.Equals(left.Place, right.Place, StringComparison.Ordinal);

        public int GetHashCode([DisallowNull] (string Application, string Place) pair) =>
            HashCode.Combine(StringComparer.Ordinal.GetHashCode(pair.Application),
                StringComparer.Ordinal.GetHashCode(pair.Place));
    }
}
