using System.Net;
using WelveLia.Infrastructure.Auth;
using Xunit;

namespace WelveLia.Tests.Server;

public class OpenIdErrorsTests
{
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private static HttpClient Client(HttpStatusCode status, string body) =>
        new(new OpenIdErrorsHandler { InnerHandler = new Reply(status, body) });

    [Fact]
    public async Task ProviderErrorCarriesItsDescription()
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
            Client(HttpStatusCode.BadRequest, """{"error":"invalid_grant","error_description":"Code expired"}""").GetAsync("http://127.0.0.1/token"));

        Assert.Equal("Code expired", ex.Message);
        Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
    }

    [Fact]
    public async Task NonJsonErrorCarriesTheBody()
    {
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
            Client(HttpStatusCode.BadGateway, "upstream down").GetAsync("http://127.0.0.1/token"));

        Assert.Equal("upstream down", ex.Message);
    }
}
