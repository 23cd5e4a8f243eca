using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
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

    [Fact]
    public async Task FailedLoginRedirectsWithAnErrorIdWhoseDescriptionIsStored()
    {
        var store = new OpenIdErrorDescriptionStore(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions())));
        var action = new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor());
        var context = new ExceptionContext(action, []) { Exception = new ArgumentException("access_denied") };

        await new OpenIdExceptionFilter(store).OnExceptionAsync(context);

        Assert.True(context.ExceptionHandled);
        var url = Assert.IsType<RedirectResult>(context.Result).Url;
        Assert.StartsWith("/login?source=openid&errorId=", url);
        var errorId = Guid.Parse(url[(url.IndexOf("errorId=") + 8)..]);
        Assert.Equal("access_denied", await store.GetAsync(errorId));
        Assert.Null(await store.GetAsync(Guid.NewGuid()));
    }
}
