using System.Numerics;

namespace WelveLia.Mining.Internal;

/// <summary>
/// Битовый вектор фиксированной длины поверх <see cref="ulong"/>-слов с hardware
/// <see cref="BitOperations"/>. Используется для множеств активностей процесса: пересечения и
/// объединения — поразрядные операции по целой строке за раз.
/// </summary>
internal sealed class BitRow
{
    private const int BitsPerWord = 64;

    private readonly ulong[] _words;

    public BitRow(int length)
    {
        Length = length;
        // Rounds up to whole words: length 65 needs 2 words, length 0 none.
        _words = new ulong[(length + BitsPerWord - 1) / BitsPerWord];
    }

    /// <summary>Создаёт вектор из готовых слов без копии; используется в <see cref="Clone"/>.</summary>
    private BitRow(int length, ulong[] words)
    {
        Length = length;
        _words = words;
    }

    public int Length { get; }

    /// <summary>
    /// Word is index / 64, bit is index % 64: index 70 is bit 6 of word 1.
    /// </summary>
    public bool Get(int index) => (_words[index / BitsPerWord] & (1UL << (index % BitsPerWord))) != 0;
    public void Set(int index) => _words[index / BitsPerWord] |= 1UL << (index % BitsPerWord);
    public void Clear(int index) => _words[index / BitsPerWord] &= ~(1UL << (index % BitsPerWord));

    public int PopCount()
    {
        var count = 0;
        foreach (var word in _words)
        {
            count += BitOperations.PopCount(word);
        }

        return count;
    }

    public bool IsEmpty()
    {
        foreach (var word in _words)
        {
            if (word != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Есть ли хоть один бит, установленный и в <c>this</c>, и в <paramref name="other"/>.</summary>
    public bool Intersects(BitRow other)
    {
        EnsureSameLength(other);
        for (var i = 0; i < _words.Length; i++)
        {
            if ((_words[i] & other._words[i]) != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Покрывает ли <c>this</c> всё, что установлено в <paramref name="other"/> (надмножество).</summary>
    public bool Contains(BitRow other)
    {
        EnsureSameLength(other);
        for (var i = 0; i < _words.Length; i++)
        {
            // A bit set in other but clear here fails the test; an empty other is always
            // contained.
            if ((other._words[i] & ~_words[i]) != 0)
            {
                return false;
            }
        }

        return true;
    }

    public void UnionWith(BitRow other)
    {
        EnsureSameLength(other);
        for (var i = 0; i < _words.Length; i++)
        {
            _words[i] |= other._words[i];
        }
    }

    public BitRow Clone() => new(Length, (ulong[])_words.Clone());

    private void EnsureSameLength(BitRow other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Compares bit lengths, not word counts, so lengths 65 and 100 are rejected though both
        // use 2 words.
        if (other.Length != Length)
        {
            throw new ArgumentException($"Векторы разной длины: {Length} и {other.Length}", nameof(other));
        }
    }

    /// <summary>Установленные биты по возрастанию, без копии и без выделения промежуточного массива.</summary>
    public IEnumerable<int> EnumerateSetBits()
    {
        for (var wordIndex = 0; wordIndex < _words.Length; wordIndex++)
        {
            var word = _words[wordIndex];
            // The word is copied, so bits set mid-enumeration appear only in later words.
            while (word != 0)
            {
                var trailing = BitOperations.TrailingZeroCount(word);
                yield return wordIndex * BitsPerWord + trailing;
                // Clears the lowest set bit: 0b1100 becomes 0b1000.
                word &= word - 1;
            }
        }
    }
}
