using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using TaskRecorder.WebMessagingHost;
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;
using TaskRecorder.WebMessagingHost.Services;
using Xunit;

namespace TaskRecorder.Tests.WebMessagingHost;

public sealed class WebHostServiceTests : IAsyncLifetime
{
    private readonly Router _router = new();
    private WebHostService _host = null!;
    private int _port;

    public async Task InitializeAsync()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["WebHostConfig:Port"] = _port.ToString() }).Build();
        var connections = new ConnectionManager();
        var server = new WebSocketServer(connections, NullLogger<WebSocketServer>.Instance, _router, config);
        _host = new WebHostService(server, _router, connections, NullLogger<WebHostService>.Instance);
        await _host.StartAsync(CancellationToken.None);
    }

    public Task DisposeAsync() => _host.StopAsync(CancellationToken.None);

    private async Task<ClientWebSocket> ConnectAsync()
    {
        for (var i = 0; ; i++)
        {
            var ws = new ClientWebSocket();
            try
            {
                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/"), new CancellationTokenSource(5000).Token);
                return ws;
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException && i < 50) { await Task.Delay(100); }
        }
    }

    private static Task SendAsync(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<string> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[4096];
        var r = await ws.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return Encoding.UTF8.GetString(buffer, 0, r.Count);
    }

    private static string Frame(int type, string instance, string json = "") =>
        $"${{\"MessageType\":{type},\"InstanceId\":\"{instance}\",\"Data\":\"{Convert.ToBase64String(Encoding.UTF8.GetBytes(json))}\"}}";

    private async Task<ClientWebSocket> RegisterAsync(string instance)
    {
        var app = await ConnectAsync();
        await SendAsync(app, Frame(2, instance));
        Assert.Equal("{\"message\":\"complete\"}", await ReceiveAsync(app));
        return app;
    }

    private async Task<ClientWebSocket> BindAsync(string instance)
    {
        var ext = await ConnectAsync();
        await SendAsync(ext, $"#BindSocket#{instance}#");
        while (_router.GetSocketIds(instance).Count == 0) await Task.Delay(20);
        return ext;
    }

    [Fact]
    public async Task PlainHttpGets400AndServerGoesOn()
    {
        await ConnectAsync();
        using var http = new HttpClient();
        var response = await http.GetAsync($"http://127.0.0.1:{_port}/");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        await RegisterAsync("after400");
    }

    [Fact]
    public async Task FailedHandshakeAndServerGoesOn()
    {
        await RegisterAsync("beforeHandshake");
        using (var tcp = new TcpClient())
        {
            await tcp.ConnectAsync(IPAddress.Loopback, _port);
            await tcp.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: 127.0.0.1:{_port}\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n\r\n"));
            await Task.Delay(200);
        }
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/"), new CancellationTokenSource(5000).Token);
        await SendAsync(ws, Frame(2, "afterHandshake"));
        Assert.Equal("{\"message\":\"complete\"}", await ReceiveAsync(ws));
    }

    [Fact]
    public async Task RegisteredInstanceGetsComplete() => await RegisterAsync("reg");

    [Fact]
    public async Task BoundExtensionGetsMessageAndItsAnswerReturns()
    {
        var app = await RegisterAsync("app");
        var ext = await BindAsync("app");
        await SendAsync(app, Frame(4, "app", "{\"function\":\"getHtml\",\"tabId\":5}"));
        Assert.Equal("{\"function\":\"getHtml\",\"tabId\":5}", await ReceiveAsync(ext));
        await SendAsync(ext, "{\"message\":\"<p/>\"}");
        Assert.Equal("{\"message\":\"<p/>\"}", await ReceiveAsync(app));
    }

    [Fact]
    public async Task CharacterSplitAcrossFramesArrivesWhole()
    {
        var app = await RegisterAsync("utf");
        var ext = await BindAsync("utf");
        var bytes = Encoding.UTF8.GetBytes("{\"message\":\"Привет\"}");
        // the first frame ends inside the two bytes of "П"
        await ext.SendAsync(bytes.AsMemory(0, 13), WebSocketMessageType.Text, false, CancellationToken.None);
        await ext.SendAsync(bytes.AsMemory(13), WebSocketMessageType.Text, true, CancellationToken.None);
        Assert.Equal("{\"message\":\"Привет\"}", await ReceiveAsync(app));
    }

    [Fact]
    public async Task UnreachableMessageReturnsError()
    {
        var app = await RegisterAsync("lone");
        await SendAsync(app, Frame(4, "lone", "{\"function\":\"getHtml\",\"tabId\":5}"));
        Assert.StartsWith("{\"error\":\"Error. ", await ReceiveAsync(app));
    }

    [Fact]
    public async Task BroadcastReachesFreeSocketAndFirstAnswerReturns()
    {
        var ext = await ConnectAsync();
        var app = await RegisterAsync("bc");
        await SendAsync(app, Frame(4, "bc", "{\"function\":\"getTabIdByTabUrl\",\"tabId\":0}"));
        Assert.Contains("getTabIdByTabUrl", await ReceiveAsync(ext));
        await SendAsync(ext, "{\"message\":7}");
        Assert.Equal("{\"message\":7}", await ReceiveAsync(app));
        Assert.Single(_router.GetSocketIds("bc"));
    }

    [Fact]
    public async Task EventCatcherKeepsClickForCheck()
    {
        var ext = await ConnectAsync();
        var app = await RegisterAsync("ev");
        await SendAsync(app, Frame(4, "ev", "{\"function\":\"startEventCatcher\"}"));
        Assert.Equal("{\"message\":\"complete\"}", await ReceiveAsync(app));
        const string click = "{\"message\":{\"eventType\":\"ClickElement\"}}";
        await SendAsync(ext, click);
        string reply;
        do
        {
            await SendAsync(app, Frame(4, "ev", "{\"function\":\"checkForEvent\"}"));
            reply = await ReceiveAsync(app);
        } while (reply == "{\"message\":\"event not fired\"}");
        Assert.Equal(click, reply);
    }

    [Fact]
    public async Task ExtensionDisconnectIsReported()
    {
        var app = await RegisterAsync("dc");
        var ext = await BindAsync("dc");
        await ext.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        Assert.Equal("{\"message\":\"disconnect\"}", await ReceiveAsync(app));
    }
}
