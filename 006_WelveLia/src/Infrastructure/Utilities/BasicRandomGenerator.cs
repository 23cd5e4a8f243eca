/*
 * Supplies random positive ints and new GUIDs. Next(1, int.MaxValue) yields 1 through int.MaxValue
 * - 1, never zero.
 */
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Infrastructure.Utilities;

public class BasicRandomGenerator : IRandomGenerator
{
    private static readonly Random _random = Random.Shared;

    public int NextPositiveInt()
    {
        return _random.Next(1, int.MaxValue);
    }

    public Guid NewGuid()
    {
        return Guid.NewGuid();
    }
}
