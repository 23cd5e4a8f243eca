namespace WelveLia.Mining.Internal;

/// <summary>
/// Квадратная битовая матрица (строка на активность). Предназначена для булевых отношений между
/// активностями: «A непосредственно предшествует B», достижимость и т. п.
/// </summary>
internal sealed class BitMatrix
{
    private readonly BitRow[] _rows;

    public BitMatrix(int size)
    {
        Size = size;
        _rows = new BitRow[size];
        for (var i = 0; i < size; i++)
        {
            _rows[i] = new BitRow(size);
        }
    }

    public int Size { get; }

    public bool Get(int row, int column) => _rows[row].Get(column);
    public void Set(int row, int column) => _rows[row].Set(column);
    public BitRow Row(int row) => _rows[row];

    /// <summary>
    /// Транзитивное замыкание (Warshall, bitpacked): если <c>i</c> достигает <c>k</c>, она достигает
    /// всего, чего достигает <c>k</c>. Один проход по строкам — одно ИЛИ на слово.
    /// </summary>
    public static BitMatrix TransitiveClosure(BitMatrix adjacency)
    {
        // Closure gets its own rows, so the adjacency passed in stays unchanged.
        var closure = new BitMatrix(adjacency.Size);
        for (var i = 0; i < adjacency.Size; i++)
        {
            closure._rows[i].UnionWith(adjacency._rows[i]);
        }

        // k must stay outermost: after step k every row holds the targets reachable through
        // intermediates 0..k, which later steps build on.
        for (var k = 0; k < adjacency.Size; k++)
        {
            for (var i = 0; i < adjacency.Size; i++)
            {
                if (closure._rows[i].Get(k))
                {
                    // When i equals k the row is unioned with itself, which changes nothing.
                    closure._rows[i].UnionWith(closure._rows[k]);
                }
            }
        }

        return closure;
    }
}
