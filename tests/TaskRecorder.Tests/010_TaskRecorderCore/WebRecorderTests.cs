using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Splat;
using TaskRecorder.Core.Services;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Core.Services.WebHostService;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.Events;
using TaskRecorder.WebMessagingHost;
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;
using Xunit;
using HostService = TaskRecorder.WebMessagingHost.Services.WebHostService;

namespace TaskRecorder.Tests.RecorderCore;

/// <summary>
/// The recorder talks to the real messaging host (012) on a free port; a plain web socket stands in
/// for the browser extension and sends the click.
/// </summary>
[Collection("Locator")]
public sealed class WebRecorderTests : IEventRecorder
{
    private readonly TaskCompletionSource<WebUserEvent> _recorded = new();

    public Task AppendWebEvent(WebUserEvent webEvent)
    {
        _recorded.TrySetResult(webEvent);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The socket service always dials the host's fixed port; this sends it to the test's host.
    /// </summary>
    private sealed class PortClient(int port) : IWebSocketClient
    {
        private readonly WebSocketClientWrapper _inner = new();
        public WebSocketState State => _inner.State;
        public Task ConnectAsync(Uri uri, CancellationToken ct) => _inner.ConnectAsync(new UriBuilder(uri) { Port = port }.Uri, ct);
        public Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool end, CancellationToken ct) => _inner.SendAsync(b, t, end, ct);
        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken ct) => _inner.ReceiveAsync(b, ct);
        public void Dispose() => _inner.Dispose();
    }

    /// <summary>
    /// A socket whose host answers every message it is sent with the given reply, until Close.
    /// </summary>
    private sealed class FakeHostClient(string reply) : IWebSocketClient
    {
        private readonly Channel<string> _replies = Channel.CreateUnbounded<string>();
        public WebSocketState State { get; private set; }
        public Task ConnectAsync(Uri uri, CancellationToken ct) { State = WebSocketState.Open; return Task.CompletedTask; }
        public Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool end, CancellationToken ct) => _replies.Writer.WriteAsync(reply, ct).AsTask();
        public async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(await _replies.Reader.ReadAsync(ct));
            bytes.AsSpan().CopyTo(b);
            return new WebSocketReceiveResult(bytes.Length, WebSocketMessageType.Text, true);
        }
        public void Close() { State = WebSocketState.Closed; _replies.Writer.TryComplete(); }
        public void Dispose() { }
    }

    /// <summary>
    /// The messaging host on a free port, and the recorder's socket service and selector pointed at it.
    /// </summary>
    internal static async Task<(HostService Host, Router Router, int Port)> StartHostAsync()
    {
        var port = TestServer.FreePort();
        var router = new Router();
        var connections = new ConnectionManager();
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["WebHostConfig:Port"] = port.ToString() }).Build();
        var host = new HostService(new WebSocketServer(connections, NullLogger<WebSocketServer>.Instance, router, config), router, connections, NullLogger<HostService>.Instance);
        await host.StartAsync(CancellationToken.None);
        Locator.CurrentMutable.RegisterConstant<IWebHostMessageService>(new WebHostMessageSocketService { WebSocketClientWrapperFactory = () => new PortClient(port) });
        Locator.CurrentMutable.RegisterConstant(new WebHostService());
        return (host, router, port);
    }

    // After the host closed the socket, the next request gets the default reply and the one after it connects again.
    [Fact]
    public async Task SocketServiceConnectsAgainAfterTheHostClosedTheSocket()
    {
        var sockets = new List<FakeHostClient>();
        var service = new WebHostMessageSocketService { WebSocketClientWrapperFactory = () => { sockets.Add(new FakeHostClient($"{{\"message\":{sockets.Count}}}")); return sockets[^1]; } };
        Assert.Equal("{\"message\":0}", await service.SendMessageAndWaitSourceAsync("{}"));

        sockets[0].Close();

        Assert.Equal("{}", await service.SendMessageAndWaitSourceAsync("{}"));
        Assert.Equal("{\"message\":1}", await service.SendMessageAndWaitSourceAsync("{}"));
    }

    // The host passes the extension's click as eventType "ClickElement", which the selector parses as
    // a BrowserEventType name; 017's enum must take that name for Click.
    [Fact]
    public async Task BrowserClickFromTheHostBecomesAWebUserEvent()
    {
        var (host, router, port) = await StartHostAsync();
        Locator.CurrentMutable.RegisterConstant<IEventRecorder>(this);
        var recorder = new WebRecorder();
        try
        {
            recorder.Start();
            for (var i = 0; router.GetInstanceIds().Count == 0 && i < 100; i++) await Task.Delay(50);
            await Task.Delay(300);

            using var extension = new ClientWebSocket();
            await extension.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            const string click = "{\"message\":{\"eventType\":\"ClickElement\",\"url\":\"http://app/\",\"elementId\":\"go\",\"elementClass\":\"btn\","
                + "\"fullHtml\":\"<button id='go' class='btn'>Go</button>\",\"xPathToElement\":\"//*[@id='go']\",\"absoluteXPathToElement\":\"/html/body/button\"}}";
            await extension.SendAsync(Encoding.UTF8.GetBytes(click), WebSocketMessageType.Text, true, CancellationToken.None);

            var recorded = await _recorded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("/html/body/button", "go", "btn", EventType.LeftClick),
                (recorded.XPath, recorded.NodeId, recorded.NodeClass, recorded.EventType));
            Assert.Equal("<button id='go' class='btn'>Go</button>", recorded.FullHtml);
        }
        finally
        {
            recorder.Stop();
            await host.StopAsync(CancellationToken.None);
        }
    }
}
