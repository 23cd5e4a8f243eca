using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.ChromiumCore;
using WelveLia.ChromiumCore.Configuration;
using WelveLia.ChromiumCore.Handlers;
using WelveLia.ChromiumCore.Models;
using Xunit;

namespace WelveLia.Tests.ChromiumCore;

public class PageScreenshotServiceTests
{
    private sealed class NoServer : IServer
    {
        public IFeatureCollection Features { get; } = new FeatureCollection();
        public Task StartAsync<T>(IHttpApplication<T> app, CancellationToken ct) where T : notnull => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
        public void Dispose() { }
    }

    private static PageScreenshotService Service() => new(
        Options.Create(new ChromiumSettings { ExecutablePath = "/nonexistent/chromium" }),
        [new ProcessMapScreenshotHandler(NullLogger<ProcessMapScreenshotHandler>.Instance)],
        new NoServer(), new HttpContextAccessor(), NullLogger<PageScreenshotService>.Instance);

    [Fact]
    public async Task TakeScreenshot_WithoutChromium_FailsNamingThePath()
    {
        var svc = Service();
        Assert.False(svc.IsBrowserAvailable());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            svc.TakeScreenshotAsync(new ProcessMapScreenshotRequest { MapId = Guid.NewGuid() }));
        Assert.Contains("/nonexistent/chromium", ex.Message);
    }

    [Fact]
    public async Task TakeScreenshot_RequestNoHandlerTakes_Fails()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Service().TakeScreenshotAsync(new MapScreenshotRequest()));
        Assert.Contains(nameof(MapScreenshotRequest), ex.Message);
    }
}
