namespace WelveLia.TaskMining.Engine.Preprocessing;

/// <summary>Устойчивое упорядочение строк: по группе, затем по позиции, при равенстве — по исходному номеру
/// строки.</summary>
internal static class RowOrder
{
    /// <summary>Номера строк в порядке группы и позиции; строки с равными ключами сохраняют исходный
    /// порядок.</summary>
    public static int[] Stable(long[] groups, Func<int, long> positionOf, CancellationToken cancellationToken)
    {
        // The row number makes every key unique. Array.Sort is not stable, so this tiebreak is
        // what keeps rows with equal group and position in input order.
        var rows = new Key[groups.Length];
        for (var row = 0; row < rows.Length; row++)
        {
            DistinctRows.CheckCancellation(row, cancellationToken);
            rows[row] = new Key(groups[row], positionOf(row), row);
        }

        Array.Sort(rows);
        cancellationToken.ThrowIfCancellationRequested();
        return rows.Select(key => key.Row).ToArray();
    }

    private readonly record struct Key(long Group, long Position, int Row) : IComparable<Key>
    {
        public int CompareTo(Key other)
        {
            // Comparing the long values with CompareTo avoids the overflow that subtracting group
            // or tick values could cause.
            var byGroup = Group.CompareTo(other.Group);
            if (byGroup != 0) return byGroup;
            var byPosition = Position.CompareTo(other.Position);
            return byPosition == 0 ? Row.CompareTo(other.Row) : byPosition;
        }
    }
}
