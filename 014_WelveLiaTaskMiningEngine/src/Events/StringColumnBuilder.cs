namespace WelveLia.TaskMining.Engine.Events;

/// <summary>Builds a <see cref="StringColumn"/>, returning the dense code of each added value.</summary>
public sealed class StringColumnBuilder
{
	private readonly Dictionary<string, int> _codeByValue = new(StringComparer.Ordinal);
	private readonly List<string> _values = [];
	private readonly List<int> _codes = [];

	/// <summary>
	/// The returned code is the one the value has in the built column. Equal strings share a code,
	/// and new values number up from 0.
	/// </summary>
	public int Add(string value)
	{
		if (!_codeByValue.TryGetValue(value, out var code))
		{
			code = _values.Count;
			_codeByValue.Add(value, code);
			_values.Add(value);
		}

		_codes.Add(code);
		return code;
	}

	/// <summary>
	/// Both lists are copied, so later adds never change a column already built.
	/// </summary>
	public StringColumn Build() => new(_codes.ToArray(), _values.ToArray());
}
