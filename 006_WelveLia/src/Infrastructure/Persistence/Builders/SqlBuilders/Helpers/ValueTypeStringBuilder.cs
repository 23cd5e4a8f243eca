using System.Buffers;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;

/// <summary>
/// A stack-only string builder on a pooled char buffer; Dispose returns the buffer to the pool.
/// </summary>
public ref struct ValueTypeStringBuilder
{
    private char[] _buffer;
    private int _length;

    public ValueTypeStringBuilder() => _buffer = ArrayPool<char>.Shared.Rent(256);

    public void Append(string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        if (_length + value.Length > _buffer.Length)
        {
            var larger = ArrayPool<char>.Shared.Rent(Math.Max(_buffer.Length * 2, _length + value.Length));
            _buffer.AsSpan(0, _length).CopyTo(larger);
            ArrayPool<char>.Shared.Return(_buffer);
            _buffer = larger;
        }
        value.CopyTo(_buffer.AsSpan(_length));
        _length += value.Length;
    }

    public override string ToString() => new(_buffer, 0, _length);

    public void Dispose()
    {
        if (_buffer != null) ArrayPool<char>.Shared.Return(_buffer);
        _buffer = null;
    }
}
