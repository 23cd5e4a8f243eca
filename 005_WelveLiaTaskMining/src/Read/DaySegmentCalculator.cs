/*
 * Groups credited operations inside a segment into pieces by merging operations separated by short
 * gaps. Each piece's end is the furthest credited end reached so far, clipped to the segment end.
 */
namespace WelveLia.TaskMining.Read;

public static class DaySegmentCalculator
{
    public const double MaxGapSeconds = 300d;

    public static IReadOnlyList<DayPiece> Pieces(DateTime segmentStart, DateTime segmentEnd, IEnumerable<CreditedOperation> operations, double maxGapSeconds = MaxGapSeconds)
    {
        // Only start times count for inclusion, and both bounds are inclusive; later ends are
        // clipped by CreditedEnd.
        var ordered = operations
            .Where(operation => operation.Start >= segmentStart && operation.Start <= segmentEnd)
            .OrderBy(operation => operation.Start)
            .ToList();
        // With no operations, the whole segment becomes one piece with zero credit.
        if (ordered.Count == 0) return [new DayPiece(segmentStart, segmentEnd, 0)];
        var pieces = new List<DayPiece>();
        var pieceStart = ordered[0].Start;
        var pieceEnd = CreditedEnd(ordered[0], segmentEnd);
        var credited = ordered[0].DurationSeconds;
        foreach (var operation in ordered.Skip(1))
        {
            // The gap is measured from the piece's furthest end, not the previous operation. With
            // a piece ending at 10:00, an operation at 10:05 (exactly 300 seconds) stays in the
            // piece, while one at 10:06 starts a new piece.
            if ((operation.Start - pieceEnd).TotalSeconds > maxGapSeconds)
            {
                pieces.Add(new DayPiece(pieceStart, pieceEnd, credited));
                pieceStart = operation.Start;
                pieceEnd = CreditedEnd(operation, segmentEnd);
                credited = operation.DurationSeconds;
                continue;
            }
            var operationEnd = CreditedEnd(operation, segmentEnd);
            if (operationEnd > pieceEnd) pieceEnd = operationEnd;
            // Durations are summed as they are, so overlapping operations can credit more seconds
            // than the piece spans.
            credited += operation.DurationSeconds;
        }
        pieces.Add(new DayPiece(pieceStart, pieceEnd, credited));
        return pieces;
    }

    private static DateTime CreditedEnd(CreditedOperation operation, DateTime segmentEnd)
    {
        // A negative duration counts as zero length here.
        var end = operation.Start.AddSeconds(Math.Max(operation.DurationSeconds, 0));
        return end > segmentEnd ? segmentEnd : end;
    }
}
