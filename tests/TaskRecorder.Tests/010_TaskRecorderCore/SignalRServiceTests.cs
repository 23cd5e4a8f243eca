using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Shared.Models;
using Xunit;

namespace TaskRecorder.Tests.RecorderCore;

/// <summary>
/// A bare SignalR JSON-protocol endpoint at /trhub: it takes every invocation, completes it, and on
/// SetRecorderMetaInfo pushes RecordTimeSync to the caller as the server's hub does.
/// </summary>
[Collection("Locator")]
public sealed class SignalRServiceTests : IDisposable
{
    private const char Separator = '\u001e';
    private static readonly DateTime ServerTime = new(2026, 12, 15, 7, 0, 0, DateTimeKind.Utc);
    private readonly ConcurrentQueue<JsonElement> _invocations = new();
    private readonly TestServer _server;

    public SignalRServiceTests() => _server = new TestServer(Hub);

    public void Dispose() => _server.Dispose();

    private async Task Hub(HttpListenerContext c)
    {
        if (c.Request.Url!.AbsolutePath == "/trhub/negotiate")
        {
            await TestServer.Reply(c, 200, "{\"connectionId\":\"c1\",\"connectionToken\":\"t1\",\"negotiateVersion\":1,\"availableTransports\":[{\"transport\":\"WebSockets\",\"transferFormats\":[\"Text\",\"Binary\"]}]}");
            return;
        }

        var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[8192];
        var pending = "";
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            pending += Encoding.UTF8.GetString(buffer, 0, result.Count);
            while (pending.IndexOf(Separator) is var end and >= 0)
            {
                var message = JsonDocument.Parse(pending[..end]).RootElement;
                pending = pending[(end + 1)..];
                if (message.TryGetProperty("protocol", out _))
                {
                    await Send(ws, "{}");
                }
                else if (message.GetProperty("type").GetInt32() == 1)
                {
                    _invocations.Enqueue(message);
                    await Send(ws, $"{{\"type\":3,\"invocationId\":\"{message.GetProperty("invocationId").GetString()}\"}}");
                    if (message.GetProperty("target").GetString() == "SetRecorderMetaInfo")
                    {
                        await Send(ws, $"{{\"type\":1,\"target\":\"RecordTimeSync\",\"arguments\":[\"{ServerTime:O}\"]}}");
                    }
                }
            }
        }
    }

    private static Task Send(WebSocket ws, string json) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(json + Separator), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Names of the public methods of the server's hub, read from its source.
    /// </summary>
    private static HashSet<string> ServerHubMethods()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "006_WelveLia"))) dir = dir.Parent;
        var source = File.ReadAllText(Path.Combine(dir.FullName, "006_WelveLia/src/Hubs/TaskRecorderHub.cs"));
        return Regex.Matches(source, @"public async Task (\w+)\(").Select(m => m.Groups[1].Value).ToHashSet();
    }

    [Fact]
    public async Task CallsNameTheServerHubMethodsAndTimeSyncComesBack()
    {
        var service = new SignalRService();
        var connected = new TaskCompletionSource();
        var synced = new TaskCompletionSource<DateTime>();
        service.OnConnected += () => connected.TrySetResult();
        service.OnTaskRecordTimeSynced += time => synced.TrySetResult(time);
        // A call made before the connection is up fails for its caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetRecorderOnline(Guid.NewGuid()));
        service.InitConnection();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var recorder = Guid.NewGuid();
        await service.SetRecorderOnline(recorder);
        await service.SetRecorderMetaInfo(recorder, "Europe/Berlin");
        await service.RecorderHeartbeat(recorder, "1.2");
        await service.StartRecordingOnLinked(recorder, 3, Guid.NewGuid());
        await service.PauseRecordingOnLinked(recorder);
        await service.StopRecordingOnLinked(recorder);
        await service.CancelRecordingOnLinked(recorder);
        await service.ConfirmSaveTaskRecordOnLinked(recorder);
        await service.FinishUploadTaskRecord(recorder, [new ClientsCollectionModel { Key = "c1" }], Guid.NewGuid());
        await service.SetRecorderOffline(recorder);

        Assert.Equal(ServerTime, (await synced.Task.WaitAsync(TimeSpan.FromSeconds(10))).ToUniversalTime());
        for (var i = 0; _invocations.Count < 10 && i < 100; i++) await Task.Delay(50);
        var hubMethods = ServerHubMethods();
        Assert.Equal(10, _invocations.Count);
        Assert.All(_invocations, m => Assert.Contains(m.GetProperty("target").GetString(), hubMethods));
        // The meta info goes as one object whose fields the hub's heartbeat request binds.
        var meta = _invocations.Single(m => m.GetProperty("target").GetString() == "SetRecorderMetaInfo").GetProperty("arguments")[0];
        Assert.Equal((recorder, "Europe/Berlin"), (meta.GetProperty("recorderGuid").GetGuid(), meta.GetProperty("timeZoneId").GetString()));
    }
}
