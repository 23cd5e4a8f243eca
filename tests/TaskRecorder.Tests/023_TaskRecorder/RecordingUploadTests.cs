using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Linux.Services.VirtualScreenService;
using TaskRecorder.Core.Services;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Core.Services.WebHostService;
using TaskRecorder.Services;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.Events;
using TaskRecorder.Shared.Services.VirtualScreenService;
using TaskRecorder.Tests.RecorderCore;
using TaskRecorder.Tests.TaskRecorderCoreLinuxX11;
using TaskRecorder.WebMessagingHost;
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;
using Xunit;
using HostService = TaskRecorder.WebMessagingHost.Services.WebHostService;

namespace TaskRecorder.Tests.Desktop;

/// <summary>
/// The recorder's engine under Xvfb, with the messaging host (012) on a free port and a plain web
/// socket standing in for the browser extension.
/// </summary>
[Collection("Locator")]
public sealed class RecordingUploadTests : IEventRecorder
{
    private GlobalRecorder _recorder = null!;
    private TaskCompletionSource _forwarded = new();

    /// <summary>
    /// The web recorder's events go to the engine; the test learns when each has been taken.
    /// </summary>
    public async Task AppendWebEvent(WebUserEvent webEvent)
    {
        await _recorder.AppendWebEvent(webEvent);
        _forwarded.TrySetResult();
    }

    [X11Fact]
    public async Task BrowserClickIsUploadedWithItsScreenshot()
    {
        var uploads = new Dictionary<string, byte[]>();
        using var server = new TestServer(async context =>
        {
            var action = context.Request.Url!.AbsolutePath.Split('/').Last();
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            lock (uploads) uploads[action] = body.ToArray();
            await TestServer.Reply(context, 200, action switch
            {
                "register" => $"{{\"id\":7,\"guidIdentifier\":\"{Guid.NewGuid()}\",\"licensedMode\":7}}",
                "authorize" => "{\"token\":\"t1\"}",
                "series" => "[]",
                _ => ""
            });
        });
        var port = TestServer.FreePort();
        var router = new Router();
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["WebHostConfig:Port"] = port.ToString() }).Build();
        var connections = new ConnectionManager();
        var host = new HostService(new WebSocketServer(connections, NullLogger<WebSocketServer>.Instance, router, config), router, connections, NullLogger<HostService>.Instance);
        await host.StartAsync(CancellationToken.None);
        Locator.CurrentMutable.RegisterConstant<IMessenger>(new StrongReferenceMessenger());
        Locator.CurrentMutable.RegisterConstant<ITaskRecorderConnection>(new TaskRecorderConnection());
        Locator.CurrentMutable.RegisterConstant<ITaskSeriesRepository>(new TaskSeriesRepository());
        Locator.CurrentMutable.RegisterConstant<ISignalRService>(new SignalRServiceLocalVersion());
        Locator.CurrentMutable.RegisterConstant<IVirtualScreen>(new X11VirtualScreen());
        Locator.CurrentMutable.RegisterConstant<IWebHostMessageService>(new WebHostMessageSocketService { WebSocketClientWrapperFactory = () => new WebRecorderTests.PortClient(port) });
        Locator.CurrentMutable.RegisterConstant(new WebHostService());
        Locator.CurrentMutable.RegisterConstant<IEventRecorder>(this);
        _recorder = new GlobalRecorder();
        var stats = new List<SendRecordStat>();
        var uploaded = new TaskCompletionSource();
        _recorder.UploadStatusUpdated += stat =>
        {
            stats.Add(stat!);
            if (stat!.SendRecordState == 2 && stat.SendRecordScreenshotsCount == stat.SendRecordTotalScreenshotsCount) uploaded.TrySetResult();
        };
        using var extension = new ClientWebSocket();
        try
        {
            await _recorder.InitializeRecorderAsync();
            await _recorder.StartTaskRecord(5, Guid.NewGuid());
            await extension.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            await _recorder.PauseTaskRecord();
            await Click(extension, "paused");
            await _recorder.PauseTaskRecord();
            await Click(extension, "go");
            await _recorder.StopTaskRecord();
            await uploaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            await _recorder.StopTaskRecord();
            await host.StopAsync(CancellationToken.None);
        }

        var record = JsonDocument.Parse(uploads["task-record"]).RootElement;
        var click = record.GetProperty("UserEvents").EnumerateArray().Single();
        Assert.Equal((5, "/html/body/button[2]", "Go", "button"), (record.GetProperty("TaskRecordSeriesId").GetInt32(),
            click.GetProperty("XPath").GetString(), click.GetProperty("ControlContent").GetString(), click.GetProperty("ControlType").GetString()));
        Assert.Equal(7, record.GetProperty("RecordMetadata")[0].GetProperty("RecorderId").GetInt32());
        var screenshot = Encoding.Latin1.GetString(uploads["task-record-screenshots"]);
        Assert.Contains($"name={click.GetProperty("ScreenshotId").GetString()}", screenshot);
        Assert.Contains("\x89PNG", screenshot);
        Assert.Equal([(1, 1, 0, 0), (2, 1, 1, 1)], stats.Select(s => (s.SendRecordState, s.SendRecordEventsCount, s.SendRecordScreenshotsCount, s.SendRecordTotalScreenshotsCount)));
        // The finished screen subscribes after the stop: it gets the latest status at once.
        SendRecordStat? shown = null;
        _recorder.UploadStatusUpdated += stat => shown = stat;
        Assert.Same(stats[^1], shown);
    }

    /// <summary>
    /// The extension's click on the button with this id, sent again each second until the recorder
    /// has taken it (the host keeps a click only while the recorder watches for one).
    /// </summary>
    private async Task Click(ClientWebSocket extension, string id)
    {
        _forwarded = new TaskCompletionSource();
        var click = JsonSerializer.Serialize(new
        {
            message = new
            {
                eventType = "ClickElement", url = "http://app/", elementId = id,
                fullHtml = "<html><body><button id='paused'>Wait</button><button id='go'>Go</button></body></html>",
                absoluteXPathToElement = id == "go" ? "/html/body/button[2]" : "/html/body/button[1]"
            }
        });
        for (var i = 0; i < 20 && !_forwarded.Task.IsCompleted; i++)
        {
            await extension.SendAsync(Encoding.UTF8.GetBytes(click), WebSocketMessageType.Text, true, CancellationToken.None);
            await Task.WhenAny(_forwarded.Task, Task.Delay(1000));
        }
        await _forwarded.Task.WaitAsync(TimeSpan.FromSeconds(1));
    }
}
