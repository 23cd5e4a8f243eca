using WelveLia.Shared.Interfaces;
using Xunit;

namespace WelveLia.Tests.Shared;

public class DottedNumbersTests
{
    private sealed record Item(string Number) : IDottedNumbers;

    [Fact]
    public void Dotted_numbers_sort_part_by_part_as_numbers()
    {
        var sorted = new[] { "1.10", "2", "1.2", "1", "1.2.1" }.Select(n => new Item(n))
            .Order(IDottedNumbers.Comparer).Select(i => i.Number);

        Assert.Equal(["1", "1.2", "1.2.1", "1.10", "2"], sorted);
    }
}
