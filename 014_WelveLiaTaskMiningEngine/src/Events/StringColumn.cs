namespace WelveLia.TaskMining.Engine.Events;

/// <summary>
/// A read-only column of strings stored as one dense code per row into a store of distinct values:
/// resolving a row is an indexed lookup, and reordering never copies a string.
/// </summary>
public sealed class StringColumn
{
	private readonly int[] _codes;
	private readonly string[] _values;

	internal StringColumn(int[] codes, string[] values)
	{
		_codes = codes;
		_values = values;
	}

	public int Count => _codes.Length;

	public string this[int row] => _values[_codes[row]];

	/// <summary>Dense code of a row into <see cref="Values"/>.</summary>
	public int CodeAt(int row) => _codes[row];

	public IReadOnlyList<string> Values => _values;

	/// <summary>
	/// This is the backing array itself, not a copy, so writing to it changes this column.
	/// </summary>
	internal int[] RowCodes => _codes;

	/// <summary>Builds a column from materialised rows, one value per distinct string in first-seen order.</summary>
	internal static StringColumn FromRows(IReadOnlyList<string> rows)
	{
		// Ordinal comparison gives strings that differ only in case their own codes.
		var codeByValue = new Dictionary<string, int>(StringComparer.Ordinal);
		var values = new List<string>();
		var codes = new int[rows.Count];
		for (int row = 0; row < rows.Count; row++)
		{
			// Codes follow first appearance: rows b, a, b give values b, a and codes 0, 1, 0.
			if (!codeByValue.TryGetValue(rows[row], out var code))
			{
				code = values.Count;
				codeByValue.Add(rows[row], code);
				values.Add(rows[row]);
			}

			codes[row] = code;
		}

		return new StringColumn(codes, values.ToArray());
	}

	/// <summary>The rows gathered by <paramref name="order"/>, with a value store holding only the values they use.</summary>
	internal StringColumn Reorder(int[] order)
	{
		// A -1 marks an old code not yet used. Codes are renumbered in first use along the new
		// order, so values no selected row uses are dropped.
		var remap = new int[_values.Length];
		Array.Fill(remap, -1);
		var newValues = new List<string>();
		var codes = new int[order.Length];
		// Order may repeat or omit rows, but each entry must be a valid row index. Old codes 2, 0,
		// 2 become 0, 1, 0.
		for (int slot = 0; slot < order.Length; slot++)
		{
			var old = _codes[order[slot]];
			if (remap[old] < 0)
			{
				remap[old] = newValues.Count;
				newValues.Add(_values[old]);
			}

			codes[slot] = remap[old];
		}

		return new StringColumn(codes, newValues.ToArray());
	}

	/// <summary>A read-only view of the column as one string per row, resolved on access.</summary>
	internal IReadOnlyList<string> AsRows() => new RowView(this);

	/// <summary>
	/// The view resolves each row on access and copies nothing.
	/// </summary>
	private sealed class RowView : IReadOnlyList<string>
	{
		private readonly StringColumn column;

		public RowView(StringColumn column)
		{
			this.column = column;
		}

		public int Count => column.Count;

		public string this[int index] => column[index];

		public System.Collections.Generic.IEnumerator<string> GetEnumerator()
		{
			for (int row = 0; row < column.Count; row++)
			{
				yield return column[row];
			}
		}

		global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
