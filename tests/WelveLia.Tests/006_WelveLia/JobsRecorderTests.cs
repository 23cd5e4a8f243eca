extern alias recorder;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using Splat;
using recorder::TaskRecorder.Core.Api;
using recorder::TaskRecorder.Core.Services;
using recorder::TaskRecorder.Core.Services.Implementation;
using recorder::TaskRecorder.Shared.Enums;
using recorder::TaskRecorder.Shared.Models;
using recorder::TaskRecorder.Shared.Models.Requests;
using recorder::TaskRecorder.Shared.Models.ViewModels;
using recorder::TaskRecorder.Tests.RecorderCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>
/// Task-recorder jobs (G1–G4, H1–H5, /trhub) through the started server: the recorder's own client (010) against its
/// agent API and hub, the admin's client against the rest.
/// </summary>
[Collection("Server")]
public class JobsRecorderTests
{
    static readonly Lazy<Task<(ServerFixture server, HttpClient admin)?>> admin = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        var client = await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        // free recorder licences of both kinds, as an uploaded task-mining licence leaves them (the stand-in refuses the upload)
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            foreach (var type in Enumerable.Repeat(new[] { TaskMonitorType.Light, TaskMonitorType.Dark }, 6).SelectMany(t => t))
                db.Add(new MonitorLicense { Name = "recorders", Type = type, LicenseStatus = LicenseStatus.Valid, LicenseUID = Guid.NewGuid().ToString(), StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(30) });
            await db.SaveChangesAsync();
        }
        // task mining is a module that an admin switches on in the settings
        await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["taskmonitor"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        }));
        return (server, client);
    });

    static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    /// <summary>The recorder's client, its server the started one (as config.txt names it).</summary>
    static TaskRecorderConnection Recorder(HttpClient admin)
    {
        Locator.CurrentMutable.RegisterConstant<IConfigurationService>(new TestConfiguration(admin.BaseAddress!.ToString().TrimEnd('/')));
        Locator.CurrentMutable.RegisterConstant<ILogger>(new Splat.NullLogger());
        Locator.CurrentMutable.RegisterConstant<ILogManager>(new DefaultLogManager(Locator.Current));
        return new TaskRecorderConnection();
    }

    /// <summary>A recorder registered and authorized through its client, its task series made by the admin.</summary>
    static async Task<(TaskRecorderConnection connection, TaskRecorderUnit unit, int seriesId)> RegisteredAsync(HttpClient admin, string machine)
    {
        var connection = Recorder(admin);
        var unit = await connection.RegisterTaskRecorder(new RegisterRequestModel(machine, "UTC", machine + "-device"));
        var auth = await connection.Authorize(new AuthRequestModel(unit.GuidIdentifier.ToString(), deviceId: machine + "-device"));
        Assert.Equal(64, auth.SecretKey.Length);
        await Json(await admin.PostAsJsonAsync("api/v0/task-recorder/activate", new { ids = new[] { unit.Id }, lightRecorderLicensed = true, darkRecorderLicensed = true }));
        var seriesId = (await Json(await admin.PostAsJsonAsync("api/v0/tr/add-task-record-series",
            new { title = "Pay an invoice " + machine, autorMail = "author@example.org", seriesCount = 1, recorderIds = new[] { unit.Id } }))).GetInt32();
        return (connection, unit, seriesId);
    }

    /// <summary>A task record of these clicks (each with a screenshot id) uploaded by the recorder; its log's id, once written.</summary>
    static async Task<(int logId, Guid[] screenshots)> UploadAsync(HttpClient admin, TaskRecorderConnection recorder, TaskRecorderUnit unit, int seriesId,
        params (string process, string content)[] clicks)
    {
        var start = DateTime.UtcNow.AddMinutes(-1);
        var events = clicks.Select((c, i) => new UserEventViewModel
        {
            EventType = EventType.LeftClick, ProcessName = c.process, WindowTitle = c.process + " window", ControlType = "button",
            ControlContent = c.content, ScreenshotId = Guid.NewGuid(), EventTime = start.AddSeconds(i + 1), RecorderMode = TaskRecorderMode.Dialog
        }).ToList();
        await recorder.SendTaskRecord(new TaskRecord
        {
            TaskRecordSeriesId = seriesId, RecorderId = unit.Id, StartTime = start, EndTime = start.AddSeconds(clicks.Length + 1),
            RecordMetadata = [new() { RecorderId = unit.Id }], UserEvents = events
        });
        // records are written in batches, at the latest 10 s after the first
        for (var i = 0; i < 60; i++, await Task.Delay(500))
            if ((await Json(await admin.GetAsync($"api/v0/task-record/logs?recordSeriesId={seriesId}"))) is { ValueKind: JsonValueKind.Array } logs && logs.GetArrayLength() > 0)
                return (logs[0].GetProperty("id").GetInt32(), events.Select(e => e.ScreenshotId!.Value).ToArray());
        throw new TimeoutException("no log of series " + seriesId);
    }

    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact]
    public async Task G1_Recorder_registers_authorizes_beats_reads_its_policy_and_uploads_a_record_with_two_screenshots()
    {
        if (await admin.Value is not var (server, client)) return;
        var (recorder, unit, seriesId) = await RegisteredAsync(client, "g1-pc");
        Assert.Equal("g1-pc", (await recorder.GetTaskRecorderInfo(unit.GuidIdentifier)).Name);

        await recorder.SendHeartbeat(new HeartbeatRequest { RecorderGuid = unit.GuidIdentifier, RecorderVersion = "9.1.0", TimeZoneId = "UTC" });
        // the recurring job writes the cached heartbeats (each minute)
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ITaskRecorderService>().PutRecordersHeartbeatFromCache();
        Assert.Contains("9.1.0", (await Json(await client.GetAsync("api/v0/task-recorder/versions"))).EnumerateArray().Select(v => v.GetString()));

        // the seeded default rule: the dark mode's keyboard input is recorded only in remote-desktop clients
        var keyboard = (await recorder.GetRecorderPolicy(unit.Id)).Restrictions[TaskRecorderMode.Dark][EventCategory.KeyboardInput];
        Assert.Equal(RestrictionScope.Partial, keyboard.Scope);
        Assert.Null(await recorder.GetTaskRecorderSettings(unit.Id));
        Assert.Contains(await recorder.GetTaskRecordSeries(unit.Id), s => s.Id == seriesId);

        var (logId, shots) = await UploadAsync(client, recorder, unit, seriesId, ("invoices.exe", "Open"), ("invoices.exe", "Pay"));
        await recorder.SendScreenshots(shots.ToDictionary(id => id, _ => Png));
        var log = await Json(await client.GetAsync($"api/v0/task-record/log-details?logId={logId}"));
        var events = log.GetProperty("userEvents").EnumerateArray().OrderBy(e => e.GetProperty("eventTime").GetDateTime()).ToList();
        Assert.Equal(["Open", "Pay"], events.Select(e => e.GetProperty("controlContent").GetString()));
        var shot = await client.GetAsync($"api/v0/task-record/action-screenshot?screenshotId={events[1].GetProperty("screenshotId").GetGuid()}");
        Assert.Equal(Png, await shot.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task G1_A_second_authorization_without_the_recorders_secret_is_refused()
    {
        if (await admin.Value is not var (_, client)) return;
        var recorder = Recorder(client);
        var unit = await recorder.RegisterTaskRecorder(new RegisterRequestModel("g1-other", "UTC", "g1-other-device"));
        await recorder.Authorize(new AuthRequestModel(unit.GuidIdentifier.ToString()));
        var again = await client.PostAsJsonAsync("api/v1/task-recorder-agent/authorize", new { guidIdentifier = unit.GuidIdentifier, secretKey = "not-the-secret" });
        Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
        Assert.Contains("Invalid recorder secret", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Trhub_A_web_client_linked_to_the_recorder_sees_it_start_pause_stop_and_hand_over_the_upload()
    {
        if (await admin.Value is not var (_, client)) return;
        var (connection, unit, seriesId) = await RegisteredAsync(client, "hub-pc");
        var web = await Recorder(client).RegisterTaskRecorder(new RegisterRequestModel("hub-web", "UTC", "hub-web-device"));
        await Json(await client.PostAsync($"api/v0/task-recorder/link-to-another?recorderId={unit.Id}&linkToRecorderId={web.Id}", null));

        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(client.BaseAddress!, "trhub")).Build();
        hub.On<int, Guid, DateTime>("RecorderStartedRecord", (series, sync, _) => seen.Enqueue($"started {series} {sync}"));
        foreach (var state in new[] { "RecorderPausedRecord", "RecorderStoppedRecord", "ConfirmSaveRecord" })
            hub.On(state, () => seen.Enqueue(state));
        hub.On<List<JsonElement>>("StartSendData", clients => seen.Enqueue($"send {clients.Count}"));
        await hub.StartAsync();
        await hub.InvokeAsync("SetRecorderOnline", web.GuidIdentifier);

        // the recorder's own hub client (010), its calls sent without waiting for their ends
        var recorderHub = new SignalRService();
        var connected = new TaskCompletionSource();
        var sendData = new TaskCompletionSource<List<ClientsCollectionModel>>();
        recorderHub.OnConnected += () => connected.TrySetResult();
        recorderHub.OnSendDataStarted += clients => sendData.TrySetResult(clients);
        recorderHub.InitConnection();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var synchronisation = Guid.NewGuid();
        await recorderHub.SetRecorderOnline(unit.GuidIdentifier);
        await recorderHub.StartRecordingOnLinked(unit.GuidIdentifier, seriesId, synchronisation);
        await recorderHub.PauseRecordingOnLinked(unit.GuidIdentifier);
        await recorderHub.StopRecordingOnLinked(unit.GuidIdentifier);
        await recorderHub.ConfirmSaveTaskRecordOnLinked(unit.GuidIdentifier);
        var clients = await sendData.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Single(clients);
        await connection.SendTaskRecord(new TaskRecord { TaskRecordSeriesId = seriesId, RecorderId = unit.Id, SynchronisationId = synchronisation,
            StartTime = DateTime.UtcNow.AddSeconds(-5), EndTime = DateTime.UtcNow, RecordMetadata = [new() { RecorderId = unit.Id }], UserEvents = [] });
        await recorderHub.FinishUploadTaskRecord(unit.GuidIdentifier, clients, synchronisation);
        for (var i = 0; i < 100 && seen.Count < 5; i++) await Task.Delay(100);
        await recorderHub.SetRecorderOffline(unit.GuidIdentifier);

        Assert.Equal([$"started {seriesId} {synchronisation}", "RecorderPausedRecord", "RecorderStoppedRecord", "ConfirmSaveRecord", "send 1"], seen);
    }

    [Fact]
    public async Task H1_Project_made_with_a_series_imported_and_its_log_added_then_copied_and_archived()
    {
        if (await admin.Value is not var (_, client)) return;
        var (recorder, unit, seriesId) = await RegisteredAsync(client, "h1-pc");
        var (logId, _) = await UploadAsync(client, recorder, unit, seriesId, ("invoices.exe", "Open"), ("mail.exe", "Send"));
        var project = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "H1 invoices" }))).GetGuid();
        var imported = await Json(await client.PostAsync($"api/v0/task-recorder-projects/import?projectId={project}&seriesId={seriesId}", null));
        Assert.Equal([seriesId], imported.GetProperty("taskRecordSeriesList").EnumerateArray().Select(s => s.GetProperty("id").GetInt32()));
        await Json(await client.PostAsync($"api/v0/task-record/add-log-to-project?logId={logId}&projectId={project}", null));
        var log = Assert.Single((await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/?projectId={project}"))).EnumerateArray());
        var details = await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/details?logId={log.GetProperty("id").GetGuid()}"));
        Assert.Equal(["invoices.exe", "mail.exe"], details.GetProperty("logEvents").EnumerateArray().Select(e => e.GetProperty("processName").GetString()));

        var copy = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/copy", new { fromProjectId = project, name = "H1 invoices copy" }))).GetGuid();
        await Json(await client.PostAsync($"api/v0/task-recorder-projects/archive?id={project}", null));
        var all = (await Json(await client.GetAsync("api/v0/task-recorder-projects/"))).EnumerateArray().ToDictionary(p => p.GetProperty("id").GetGuid());
        Assert.Equal(("archived", 1, 2), (all[project].GetProperty("status").GetString(), all[project].GetProperty("logsCount").GetInt32(), all[project].GetProperty("eventsCount").GetInt32()));
        Assert.Equal("H1 invoices copy", all[copy].GetProperty("name").GetString());
    }

    [Fact]
    public async Task G4_Series_listed_and_its_logs_RPA_script_holds_the_recorded_actions()
    {
        if (await admin.Value is not var (_, client)) return;
        var (recorder, unit, seriesId) = await RegisteredAsync(client, "g4-pc");
        Assert.Contains((await Json(await client.GetAsync("api/v0/tr/task-record-series"))).EnumerateArray(), s => s.GetProperty("id").GetInt32() == seriesId);
        var (logId, _) = await UploadAsync(client, recorder, unit, seriesId, ("invoices.exe", "Approve invoice"));
        var script = await client.GetAsync($"api/v0/task-record/log-rpa-script?logId={logId}&fileName=approve");
        Assert.Equal("approve.evvivio", script.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains("Approve invoice", await script.Content.ReadAsStringAsync());
    }
}
