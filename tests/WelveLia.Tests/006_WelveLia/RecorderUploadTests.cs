extern alias recorder;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Splat;
using recorder::TaskRecorder.Core.Api;
using recorder::TaskRecorder.Core.Linux.Services.VirtualScreenService;
using recorder::TaskRecorder.Core.Services;
using recorder::TaskRecorder.Core.Services.Implementation;
using recorder::TaskRecorder.Services;
using recorder::TaskRecorder.Shared.Models;
using recorder::TaskRecorder.Shared.Models.Events;
using recorder::TaskRecorder.Shared.Services.VirtualScreenService;
using recorder::TaskRecorder.Tests.RecorderCore;
using recorder::TaskRecorder.Tests.TaskRecorderCoreLinuxX11;
using WelveLia.Services.TaskMining.Interfaces;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>
/// The desktop recorder's engine under Xvfb against the started server, with the messaging host (012) on a free port
/// and a plain web socket standing in for the browser extension.
/// </summary>
[Collection("Server")]
public sealed class RecorderUploadTests : IEventRecorder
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

    // A click while paused is not taken; the one after the resume is uploaded with its screenshot and read back.
    [X11Fact]
    public async Task BrowserClickEndsInATaskRecordOnTheServer()
    {
        if (await ServerFixture.Shared is not { } server) return;
        using var scope = server.Services.CreateScope();
        var records = scope.ServiceProvider.GetRequiredService<ITaskRecordService>();
        var series = await scope.ServiceProvider.GetRequiredService<ITaskRecordSeriesService>().AddNewTaskRecordSeries(
            new WelveLia.Domain.TaskRecorder.Entities.TaskRecordSeries { Title = "Pay an invoice", AutorMail = "author@example.org", SeriesCount = 1 }, null);
        var (host, _, port) = await WebRecorderTests.StartHostAsync();
        Locator.CurrentMutable.RegisterConstant<IConfigurationService>(new TestConfiguration(server.CreateClient().BaseAddress!.ToString().TrimEnd('/')));
        Locator.CurrentMutable.RegisterConstant<ILogger>(new Splat.NullLogger());
        Locator.CurrentMutable.RegisterConstant<ILogManager>(new DefaultLogManager(Locator.Current));
        Locator.CurrentMutable.RegisterConstant<IMessenger>(new StrongReferenceMessenger());
        Locator.CurrentMutable.RegisterConstant<ITaskRecorderConnection>(new TaskRecorderConnection());
        Locator.CurrentMutable.RegisterConstant<ITaskSeriesRepository>(new TaskSeriesRepository());
        Locator.CurrentMutable.RegisterConstant<ISignalRService>(new SignalRServiceLocalVersion());
        Locator.CurrentMutable.RegisterConstant<IVirtualScreen>(new X11VirtualScreen());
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
            await _recorder.StartTaskRecord(series, Guid.NewGuid());
            await extension.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            await _recorder.PauseTaskRecord();
            await Click(extension, "wait");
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
        Assert.Equal([(1, 1, 0, 0), (2, 1, 1, 1)], stats.Select(s => (s.SendRecordState, s.SendRecordEventsCount, s.SendRecordScreenshotsCount, s.SendRecordTotalScreenshotsCount)));
        // The finished screen subscribes after the stop: it gets the latest status at once.
        SendRecordStat? shown = null;
        _recorder.UploadStatusUpdated += stat => shown = stat;
        Assert.Same(stats[^1], shown);

        // The server writes queued records in batches, at the latest 10 s after the first; read back as its log API reads.
        var logs = await records.GetTaskRecordLogsList(series);
        for (var i = 0; i < 60 && logs.Count == 0; i++, await Task.Delay(500))
            logs = await records.GetTaskRecordLogsList(series);
        var click = Assert.Single((await records.GetTaskRecordLogWithDetails(Assert.Single(logs).Id)).UserEvents);
        Assert.Equal(("button", "Go", "/html/body/button[2]"), (click.ControlType, click.ControlContent, click.XPath));
        var screenshot = await records.GetTaskRecordScreenshot(click.ScreenshotId!.Value);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, screenshot[..4]);
    }

    /// <summary>
    /// The extension's click on the button with this id, sent again each second until the recorder has taken it (the
    /// host keeps a click only while the recorder watches for one).
    /// </summary>
    private async Task Click(ClientWebSocket extension, string id)
    {
        _forwarded = new TaskCompletionSource();
        var click = JsonSerializer.Serialize(new
        {
            message = new
            {
                eventType = "ClickElement", url = "http://app/", elementId = id,
                fullHtml = "<html><body><button id='wait'>Wait</button><button id='go'>Go</button></body></html>",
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
