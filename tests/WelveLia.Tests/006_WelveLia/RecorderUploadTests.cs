extern alias recorder;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using Splat;
using recorder::TaskRecorder.Core.Api;
using recorder::TaskRecorder.Core.Linux.Pickers;
using recorder::TaskRecorder.Core.Linux.Pickers.Factory;
using recorder::TaskRecorder.Core.Linux.Services.VirtualScreenService;
using recorder::TaskRecorder.Core.Services;
using recorder::TaskRecorder.Core.Services.Implementation;
using recorder::TaskRecorder.Services;
using recorder::TaskRecorder.Shared.Contracts;
using recorder::TaskRecorder.Shared.Models;
using recorder::TaskRecorder.Shared.Models.ViewModels;
using recorder::TaskRecorder.Shared.Models.Events;
using recorder::TaskRecorder.Shared.Services.VirtualScreenService;
using recorder::TaskRecorder.Tests.RecorderCore;
using recorder::TaskRecorder.Tests.TaskRecorderCoreLinuxX11;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>
/// The desktop recorder's engine under Xvfb against the started server, with the messaging host (012) on a free port
/// and a plain web socket standing in for the browser extension, the desktop's clicks taken over the accessibility bus,
/// and the server's hub.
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
        Engine(server, () => new SignalRServiceLocalVersion());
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

        var click = Assert.Single(await RecordedEvents(records, series));
        Assert.Equal(("button", "Go", "/html/body/button[2]"), (click.ControlType, click.ControlContent, click.XPath));
        var screenshot = await records.GetTaskRecordScreenshot(click.ScreenshotId!.Value);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, screenshot[..4]);
    }

    /// <summary>
    /// The recorder's engine against the started server with this hub client, and the desktop's element picker; the test
    /// learns of each web event the engine takes.
    /// </summary>
    private void Engine(ServerFixture server, Func<ISignalRService> hub)
    {
        Locator.CurrentMutable.RegisterConstant<IConfigurationService>(new TestConfiguration(server.CreateClient().BaseAddress!.ToString().TrimEnd('/')));
        Locator.CurrentMutable.RegisterConstant<ILogger>(new Splat.NullLogger());
        Locator.CurrentMutable.RegisterConstant<ILogManager>(new DefaultLogManager(Locator.Current));
        Locator.CurrentMutable.RegisterConstant<IMessenger>(new StrongReferenceMessenger());
        Locator.CurrentMutable.RegisterConstant<ITaskRecorderConnection>(new TaskRecorderConnection());
        Locator.CurrentMutable.RegisterConstant<ITaskSeriesRepository>(new TaskSeriesRepository());
        Locator.CurrentMutable.RegisterConstant(hub());
        Locator.CurrentMutable.RegisterConstant<IVirtualScreen>(new X11VirtualScreen());
        Locator.CurrentMutable.RegisterConstant(new LinuxVisualProvider());
        Locator.CurrentMutable.RegisterConstant<IElementPicker>(new LinuxDesktopElementPicker());
        Locator.CurrentMutable.RegisterConstant<IEventRecorder>(this);
        _recorder = new GlobalRecorder();
    }

    // Two clicks on a GTK window's button, while a task is recorded, are taken by the desktop's element picker over the
    // accessibility bus; the record read back from the server holds both with the button's role and name.
    [X11Fact]
    public async Task DesktopClicksOnAnAccessibleButtonEndInATaskRecordOnTheServer()
    {
        if (await ServerFixture.Shared is not { } server || await GtkButtonAsync() is not var (window, x, y)) return;
        using var scope = server.Services.CreateScope();
        var records = scope.ServiceProvider.GetRequiredService<ITaskRecordService>();
        var series = await scope.ServiceProvider.GetRequiredService<ITaskRecordSeriesService>().AddNewTaskRecordSeries(
            new WelveLia.Domain.TaskRecorder.Entities.TaskRecordSeries { Title = "Pay in the desktop", AutorMail = "author@example.org", SeriesCount = 1 }, null);
        Engine(server, () => new SignalRServiceLocalVersion());
        var uploaded = new TaskCompletionSource();
        _recorder.UploadStatusUpdated += stat =>
        {
            if (stat!.SendRecordState == 2 && stat.SendRecordScreenshotsCount == stat.SendRecordTotalScreenshotsCount) uploaded.TrySetResult();
        };
        try
        {
            await _recorder.InitializeRecorderAsync();
            await _recorder.StartTaskRecord(series, Guid.NewGuid());
            // the picker polls the pointer: each click is held a moment, and the next one waits until the last is taken
            for (var i = 0; i < 2; i++)
            {
                await Task.Delay(2000);
                await Process.Start("xdotool", $"mousemove {x} {y} mousedown 1 sleep 0.2 mouseup 1")!.WaitForExitAsync();
            }
            await Task.Delay(2000);
            await _recorder.StopTaskRecord();
            await uploaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            await _recorder.StopTaskRecord();
            window.Kill();
        }
        var clicks = await RecordedEvents(records, series);
        Assert.Equal(2, clicks.Count);
        Assert.All(clicks, click => Assert.Equal(("/frame[@Name='Pay invoices']/push_button[@Name='Pay']", "python3"), (click.XPath, click.ProcessName)));
    }

    // Connected to the server's hub, the recorder takes its activation and a task series added on the server into its
    // task list, and a recording started on the recorder it is linked to starts here, all without a restart; initialized
    // again (as a Settings save does), it takes each click once.
    [X11Fact]
    public async Task ServerHubMessagesReachTheRunningRecorder()
    {
        // its own sign-in, recorder licences of both kinds and task monitoring on (a signed-in client of another class is
        // blocked by the sign-ins of the classes after it)
        if (await ServerFixture.Shared is not { } server) return;
        var admin = await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            db.AddRange(new[] { TaskMonitorType.Light, TaskMonitorType.Dark }.Select(type => new MonitorLicense { Name = "recorders", Type = type,
                LicenseStatus = LicenseStatus.Valid, LicenseUID = Guid.NewGuid().ToString(), StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(30) }));
            await db.SaveChangesAsync();
        }
        await JobsClickHouseTests.standIn.Value;
        await Json(admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
            { ["taskmonitor"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } } }));
        SignalRService hub = null!;
        Engine(server, () => hub = new SignalRService());
        var connected = new TaskCompletionSource();
        hub.OnConnected += () => connected.TrySetResult();
        hub.InitConnection();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await _recorder.InitializeRecorderAsync();
        var unit = _recorder.TaskRecorderUnit!;
        var online = server.Services.GetRequiredService<WelveLia.Hubs.TaskRecordersResolver>().ConnectedRecorders;
        await Eventually(() => online.Values.Any(r => r.RecorderId == unit.Id));

        await Json(admin.PostAsJsonAsync("api/v0/task-recorder/activate", new { ids = new[] { unit.Id }, lightRecorderLicensed = true, darkRecorderLicensed = true }));
        await Eventually(() => _recorder.TaskRecorderUnit!.IsLightRecorderLicensedAndEnabled);
        var series = (await Json(admin.PostAsJsonAsync("api/v0/tr/add-task-record-series",
            new { title = Unique("Approve an order "), autorMail = "author@example.org", seriesCount = 1, recorderIds = new[] { unit.Id } }))).GetInt32();
        await Eventually(() => Locator.Current.GetService<ITaskSeriesRepository>()!.GetTaskSeriesList().Any(s => s.Id == series));
        // a Settings save initializes the recorder again
        await _recorder.InitializeRecorderAsync();

        // the recorder that this one is linked to starts a recording through the hub
        var web = await new TaskRecorderConnection().RegisterTaskRecorder(new RegisterRequestModel(Unique("hub-web-"), "UTC", Unique("hub-web-device-")));
        await Json(admin.PostAsync($"api/v0/task-recorder/link-to-another?recorderId={unit.Id}&linkToRecorderId={web.Id}", null));
        await using var webHub = new HubConnectionBuilder().WithUrl(new Uri(admin.BaseAddress!, "trhub")).Build();
        await webHub.StartAsync();
        await webHub.InvokeAsync("SetRecorderOnline", web.GuidIdentifier);
        var (host, _, port) = await WebRecorderTests.StartHostAsync();
        using var extension = new ClientWebSocket();
        try
        {
            await webHub.InvokeAsync("OnRecorderStartRecord", web.GuidIdentifier, series, Guid.NewGuid());
            await Eventually(() => _recorder.RecordingSeriesId == series);
            // and cancelled there, it ends here without an upload
            await webHub.InvokeAsync("OnRecorderCancelRecord", web.GuidIdentifier);
            await Eventually(() => _recorder.RecordingSeriesId is null);
            // started again, paused, resumed, stopped and confirmed there, it is uploaded here with the click made while it ran, once
            await webHub.InvokeAsync("OnRecorderStartRecord", web.GuidIdentifier, series, Guid.NewGuid());
            await Eventually(() => _recorder.RecordingSeriesId == series);
            await extension.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            await webHub.InvokeAsync("OnRecorderPauseRecord", web.GuidIdentifier);
            await Eventually(() => _recorder.IsTaskRecordPaused);
            await Click(extension, "wait");
            await webHub.InvokeAsync("OnRecorderPauseRecord", web.GuidIdentifier);
            await Eventually(() => !_recorder.IsTaskRecordPaused);
            await Click(extension, "go");
            await webHub.InvokeAsync("OnRecorderStopRecord", web.GuidIdentifier);
            await Eventually(() => _recorder.RecordingSeriesId is null);
            await webHub.InvokeAsync("OnConfirmSaveTaskRecord", web.GuidIdentifier);
        }
        finally
        {
            await _recorder.StopTaskRecord();
            await host.StopAsync(CancellationToken.None);
        }
        using var read = server.Services.CreateScope();
        var click = Assert.Single(await RecordedEvents(read.ServiceProvider.GetRequiredService<ITaskRecordService>(), series));
        Assert.Equal("/html/body/button[2]", click.XPath);
    }

    /// <summary>
    /// The user events of the series' one record: the server writes queued records in batches, at the latest 10 s after
    /// the first; read back as its log API reads.
    /// </summary>
    private static async Task<ICollection<WelveLia.Domain.TaskRecorder.Entities.UserEvent>> RecordedEvents(ITaskRecordService records, int series)
    {
        var logs = await records.GetTaskRecordLogsList(series);
        for (var i = 0; i < 60 && logs.Count == 0; i++, await Task.Delay(500))
            logs = await records.GetTaskRecordLogsList(series);
        return (await records.GetTaskRecordLogWithDetails(Assert.Single(logs).Id)).UserEvents;
    }

    /// <summary>Waits until the condition holds, at most 20 s (the test fails when it does not).</summary>
    private static async Task Eventually(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(200);
        Assert.True(done());
    }

    static Process? sessionBus;

    /// <summary>
    /// A GTK 3 window with one button, its toolkit's accessibility on the session's accessibility bus (a session bus is
    /// started for the test process when it has none; that bus starts the accessibility bus): the window's process and
    /// the button's middle on the screen. Null without Debian's python3-gi, gir1.2-gtk-3.0, xdotool, dbus-daemon or at-spi2-core.
    /// </summary>
    private static async Task<(Process Window, int X, int Y)?> GtkButtonAsync()
    {
        if (!new[] { "/usr/bin/xdotool", "/usr/bin/dbus-run-session", "/usr/libexec/at-spi-bus-launcher" }.All(File.Exists)) return null;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
        {
            // the bus ends when its input does, which the test process holds open until it ends
            sessionBus = Process.Start(new ProcessStartInfo("dbus-run-session", ["--", "sh", "-c", "echo \"$DBUS_SESSION_BUS_ADDRESS\"; exec cat >/dev/null"])
                { RedirectStandardInput = true, RedirectStandardOutput = true })!;
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", await sessionBus.StandardOutput.ReadLineAsync());
        }
        const string script = """
            import gi
            gi.require_version('Gtk', '3.0')
            from gi.repository import Gtk, GLib
            window = Gtk.Window(title='Pay invoices')
            button = Gtk.Button(label='Pay')
            window.add(button)
            window.set_default_size(240, 120)
            window.show_all()
            def shown():
                _, x, y = window.get_window().get_origin()
                box = button.get_allocation()
                print(x + box.x + box.width // 2, y + box.y + box.height // 2, flush=True)
            GLib.timeout_add(500, shown)
            Gtk.main()
            """;
        var window = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-c", script]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        if (await window.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)) is not { } shown) return null;
        var middle = shown.Split(' ').Select(int.Parse).ToArray();
        return (window, middle[0], middle[1]);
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
