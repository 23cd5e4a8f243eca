// Stand-in for IdGen (the library is not served by any registry). The project imports the
// namespace and calls nothing in it; this holds its id generator: 41 bits of milliseconds since
// 2015-01-01 UTC, 10 bits of generator id, 12 bits of sequence.
namespace IdGen;

public class IdGenerator(int generatorId)
{
    private static readonly DateTime Epoch = new(2015, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly object _lock = new();
    private long _lastMs = -1, _sequence;

    public long CreateId()
    {
        lock (_lock)
        {
            var ms = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            if (ms == _lastMs)
            {
                _sequence = (_sequence + 1) & 0xFFF;
                if (_sequence == 0) while (ms <= _lastMs) ms = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            }
            else _sequence = 0;
            _lastMs = ms;
            return (ms << 22) | ((long)(generatorId & 0x3FF) << 12) | _sequence;
        }
    }
}
