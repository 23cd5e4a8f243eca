/*
 * Groups rows by the combination of values in one or more code columns, so per-row work runs once
 * per distinct combination. Of gives each row a dense group code in order of first appearance and
 * records the first row of each group. Apply evaluates a function at those representative rows,
 * the Spread overloads copy the per-group results back to every row, and Map chains the two. The
 * instance keeps the token it was built with for these later passes.
 */
using System.Threading;

using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Engine.Preprocessing;

internal sealed class DistinctRows
{
    /// <summary>
    /// CheckCancellation polls the token only when the index is a multiple of this, including index
    /// 0.
    /// </summary>
    internal const int CancellationCheckRows = 65536;

    private readonly CancellationToken _cancellationToken;

    private DistinctRows(int[] rowCodes, int[] firstRows, CancellationToken cancellationToken)
    {
        RowCodes = rowCodes;
        FirstRows = firstRows;
        _cancellationToken = cancellationToken;
    }

    public int[] RowCodes { get; }

    public int[] FirstRows { get; }

    public static DistinctRows Of(CancellationToken cancellationToken, params StringColumn[] columns) =>
        Of(cancellationToken, columns.Select(static column => column.RowCodes).ToArray());

    public static DistinctRows Of(CancellationToken cancellationToken, params int[][] codeColumns)
    {
        if (codeColumns.Length == 0)
        {
            throw new ArgumentException("Нужна хотя бы одна колонка.", nameof(codeColumns));
        }

        var rowCount = codeColumns[0].Length;
        // Codes must be non-negative, since they index the mapping array in
        // RenumberByFirstAppearance.
        var rowCodes = RenumberByFirstAppearance(codeColumns[0], cancellationToken);
        foreach (var codeColumn in codeColumns.Skip(1))
        {
            if (codeColumn.Length != rowCount)
            {
                throw new ArgumentException("Колонки должны быть одной длины.", nameof(codeColumns));
            }

            var pairCodes = new Dictionary<long, int>();
            var combined = new int[rowCount];
            for (var row = 0; row < rowCount; row++)
            {
                CheckCancellation(row, cancellationToken);
                // The previous group code fills the high 32 bits and the column code, cast through
                // uint so its sign cannot spill upward, fills the low 32. Example: group codes
                // [0,0,1] with column codes [7,8,7] give pairs (0,7), (0,8), (1,7) and new codes
                // [0,1,2].
                var pair = ((long)rowCodes[row] << 32) | (uint)codeColumn[row];
                if (!pairCodes.TryGetValue(pair, out var code))
                {
                    code = pairCodes.Count;
                    pairCodes.Add(pair, code);
                }

                combined[row] = code;
            }

            rowCodes = combined;
        }

        var firstRows = new List<int>();
        for (var row = 0; row < rowCount; row++)
        {
            // Codes are issued in order of first appearance, so code k first occurs after codes
            // 0..k-1 and this test records exactly the first row of each group.
            if (rowCodes[row] == firstRows.Count)
            {
                firstRows.Add(row);
            }
        }

        return new DistinctRows(rowCodes, firstRows.ToArray(), cancellationToken);
    }

    public TResult[] Apply<TResult>(Func<int, TResult> atRepresentativeRow)
    {
        var results = new TResult[FirstRows.Length];
        for (var code = 0; code < results.Length; code++)
        {
            CheckCancellation(code, _cancellationToken);
            // results[code] is computed at FirstRows[code] and later stands for every row with
            // that group code.
            results[code] = atRepresentativeRow(FirstRows[code]);
        }

        return results;
    }

    public StringColumn Spread(IReadOnlyList<string> results)
    {
        // Equal results from different groups share one value index, numbered by first appearance.
        var distinct = new Dictionary<string, int>(StringComparer.Ordinal);
        var values = new List<string>();
        var codesByPairCode = new int[results.Count];
        for (var code = 0; code < results.Count; code++)
        {
            if (!distinct.TryGetValue(results[code], out var index))
            {
                index = values.Count;
                distinct.Add(results[code], index);
                values.Add(results[code]);
            }

            codesByPairCode[code] = index;
        }

        var rowCodes = new int[RowCodes.Length];
        for (var row = 0; row < rowCodes.Length; row++)
        {
            CheckCancellation(row, _cancellationToken);
            rowCodes[row] = codesByPairCode[RowCodes[row]];
        }

        return new StringColumn(rowCodes, values.ToArray());
    }

    public bool[] Spread(IReadOnlyList<bool> results)
    {
        var flags = new bool[RowCodes.Length];
        for (var row = 0; row < flags.Length; row++)
        {
            CheckCancellation(row, _cancellationToken);
            flags[row] = results[RowCodes[row]];
        }

        return flags;
    }

    public StringColumn Map(Func<int, string> atRepresentativeRow) => Spread(Apply(atRepresentativeRow));

    /// <summary>
    /// Turns flags into a 0/1 code column that Of can take as input.
    /// </summary>
    public static int[] FlagCodes(bool[] flags) => flags.Select(static flag => flag ? 1 : 0).ToArray();

    internal static void CheckCancellation(int row, CancellationToken cancellationToken)
    {
        if (row % CancellationCheckRows == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    private static int[] RenumberByFirstAppearance(int[] codes, CancellationToken cancellationToken)
    {
        // The mapping is sized by the largest code, not by the row count; an empty column gives an
        // empty mapping.
        var mapping = new int[codes.Length == 0 ? 0 : codes.Max() + 1];
        Array.Fill(mapping, -1);
        var next = 0;

        var renumbered = new int[codes.Length];
        for (var row = 0; row < codes.Length; row++)
        {
            CheckCancellation(row, cancellationToken);
            var code = mapping[codes[row]];
            if (code < 0)
            {
                code = next++;
                mapping[codes[row]] = code;
            }

            renumbered[row] = code;
        }

        return renumbered;
    }
}
