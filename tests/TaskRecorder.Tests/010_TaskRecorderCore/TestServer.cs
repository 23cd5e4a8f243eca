using System.Net;
using System.Net.Sockets;
using Splat;
using TaskRecorder.Core.Services;
using Xunit;

namespace TaskRecorder.Tests.RecorderCore;

/// <summary>
/// The 010 tests share Splat's global locator, so they run one after another.
/// </summary>
[CollectionDefinition("Locator")]
public sealed class LocatorCollection;

internal sealed class TestConfiguration(string url) : IConfigurationService
{
    public string InstanceUrl => url;
    public string InstanceUrlSettingKey => "url";
    public string GlobalConfigPath => "";
    public bool HasValue(string key) => false;
    public string? GetValueOrNull(string key) => null;
    public void SetValue(string key, string value, bool isGlobalFile) { }
    public void ReloadInstanceUrl() { }
}

/// <summary>
/// Listener on 127.0.0.1 that hands every request to the test's handler.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public TestServer(Func<HttpListenerContext, Task> handler)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Locator.CurrentMutable.RegisterConstant<IConfigurationService>(new TestConfiguration(Url));
        Locator.CurrentMutable.RegisterConstant<ILogger>(new NullLogger());
        Locator.CurrentMutable.RegisterConstant<ILogManager>(new DefaultLogManager(Locator.Current));
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    await handler(context);
                    if (!context.Request.IsWebSocketRequest) context.Response.Close();
                });
            }
        });
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static async Task Reply(HttpListenerContext context, int status, string body = "")
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
