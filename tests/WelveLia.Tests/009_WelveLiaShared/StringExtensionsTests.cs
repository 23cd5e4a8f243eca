using WelveLia.Shared.Extensions;
using Xunit;

namespace WelveLia.Tests.WelveLiaShared;

public class StringExtensionsTests
{
    // LIKE wildcards and the escape character match literally once escaped.
    [Fact]
    public void EscapeLikePattern_EscapesWildcards() =>
        Assert.Equal(@"50\% off\_now \\ x", @"50% off_now \ x".EscapeLikePattern());
}
