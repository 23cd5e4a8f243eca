using WelveLia.ChromiumCore;
using Xunit;

namespace WelveLia.Tests.ChromiumCore;

public class ChromiumBaseUrlResolverTests
{
    [Theory]
    [InlineData(" http://app:7001/ ", "https://*:5001", "https://req", "http://app:7001")]
    [InlineData(null, "http://0.0.0.0:5000", "https://req/", "http://localhost:5000")]
    [InlineData(null, "http://[::]:5000;https://+:5001", "https://req/", "https://req")]
    [InlineData(null, "http://a:5000;https://+:5001/x/", null, "https://localhost:5001/x")]
    [InlineData(null, "", null, "https://localhost:5001")]
    public void Resolve_PicksConfiguredThenHttpOnlyServerThenRequestThenHttpsListener(
        string? configured, string addresses, string? request, string expected)
    {
        var list = addresses.Split(';', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(expected, ChromiumBaseUrlResolver.Resolve(configured, list, request));
    }
}
