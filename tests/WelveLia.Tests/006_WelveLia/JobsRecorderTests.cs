extern alias recorder;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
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
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>
/// Task-recorder jobs and /trhub through the started server: the recorder's own client (010) against its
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
            foreach (var type in Enumerable.Repeat(new[] { TaskMonitorType.Light, TaskMonitorType.Dark }, 16).SelectMany(t => t))
                db.Add(new MonitorLicense { Name = "recorders", Type = type, LicenseStatus = LicenseStatus.Valid, LicenseUID = Guid.NewGuid().ToString(), StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(30) });
            await db.SaveChangesAsync();
        }
        // task mining is a module that an admin switches on in the settings (its store, ClickHouse, answering first)
        await JobsClickHouseTests.standIn.Value;
        await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["taskmonitor"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        }));
        return (server, client);
    });

    /// <summary>The AI provider set to the LLM stand-in (chat and embeddings), as an admin sets it in the settings.</summary>
    static readonly Lazy<Task<HttpClient?>> ai = new(async () =>
    {
        if (await admin.Value is not var (_, client)) return null;
        var llm = LlmEndpoint.Create(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        llmUrl = llm.Urls.First() + "/v1";
        await AiSettingsAsync(client);
        return client;
    });
    static string llmUrl = "";

    /// <summary>The AI settings saved with the stand-in and the completions' max output tokens (by default past any answer
    /// here: a number set is not taken back to none).</summary>
    static async Task AiSettingsAsync(HttpClient client, int maxOutputTokens = 1_000_000)
    {
        object Group() => new { settings = new Dictionary<string, object> { ["Provider"] = new { value = "openai" }, ["Endpoint"] = new { value = llmUrl },
            ["ModelID"] = new { value = "stand-in" }, ["ApiKey"] = new { type = "password", value = "stand-in-key" }, ["MaxOutputTokens"] = new { value = maxOutputTokens.ToString() } } };
        await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
            { ["chatAi"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" }, ["Completion"] = Group(), ["Embedding"] = Group() } } }));
    }

    /// <summary>A project with the uploaded log of these clicks added; the project's log's details.</summary>
    static async Task<(Guid project, JsonElement log)> ProjectWithLogAsync(HttpClient client, string machine, params (string process, string content)[] clicks)
    {
        var (recorder, unit, seriesId) = await RegisteredAsync(client, machine);
        var (logId, shots) = await UploadAsync(client, recorder, unit, seriesId, clicks);
        await recorder.SendScreenshots(shots.ToDictionary(id => id, _ => Png));
        var project = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "Project " + machine }))).GetGuid();
        await Json(await client.PostAsync($"api/v0/task-record/add-log-to-project?logId={logId}&projectId={project}", null));
        var log = Assert.Single((await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/?projectId={project}"))).EnumerateArray());
        return (project, await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/details?logId={log.GetProperty("id").GetGuid()}")));
    }

    /// <summary>The analyst's markup save: an action of this name over these events (by their order in the log).</summary>
    static async Task MarkAsync(HttpClient client, JsonElement log, string name, int first, int last)
    {
        var events = log.GetProperty("logEvents").EnumerateArray().OrderBy(e => e.GetProperty("eventTime").GetDateTime()).Select(e => e.GetProperty("id").GetGuid()).ToList();
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder-project-logs/save-markup", new[] { new
        {
            type = "createAction", createdAt = DateTime.UtcNow,
            payload = new { taskRecordProjectLogId = log.GetProperty("id").GetGuid(), name, startTaskEventId = events[first], endTaskEventId = events[last] }
        } }));
    }

    /// <summary>
    /// A recorder's activity events sent by its client (010) once ClickHouse holds its tables (the migrations that task
    /// monitoring and process mining switched on queue): the recorder, its events' day; null without ClickHouse.
    /// </summary>
    static readonly Lazy<Task<(TaskRecorderUnit unit, DateTime day)?>> activity = new(async () =>
    {
        if (await admin.Value is not var (server, client) || await JobsClickHouseTests.standIn.Value is not null) return null;
        // task mining and process mining are modules that an admin switches on in the settings: their ClickHouse migrations follow
        object Enabled(bool on) => new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = on ? "true" : "false" } } };
        await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { ["processmining"] = Enabled(true) }));
        // a switch of task monitoring to on queues the migrations (it was on before process mining)
        foreach (var on in new[] { false, true })
            await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { ["taskmonitor"] = Enabled(on) }));
        var migrations = 1 + typeof(WelveLia.Services.TaskMining.Migrations.Base.ManualMigration).Assembly.GetTypes()
            .Count(t => t.IsSubclassOf(typeof(WelveLia.Services.TaskMining.Migrations.Base.ManualMigration)) && !t.IsAbstract);
        for (var i = 0; i < 180; i++, await Task.Delay(1000))
        {
            using var scope = server.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            if (await db.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM public.app_migration_status WHERE is_applied").SingleAsync() >= migrations) break;
        }
        var (recorder, unit, _) = await RegisteredAsync(client, "activity-pc");
        // a registration schedules the recorders' copy to ClickHouse five minutes later: that job, run now
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<WelveLia.Services.TaskMining.IClickhouseTransferService>().ClickhouseTransferRecorderDepartments();
        var day = DateTime.UtcNow.Date.AddDays(-1);
        ActivityEvent Event(int minute, string process, int clicks) => new() { TaskRecorderId = unit.Id, EventTime = day.AddHours(9).AddMinutes(minute),
            PreviousEventTime = day.AddHours(9).AddMinutes(minute - 1), ProcessName = process, ActiveWindow = process + " window", VersionApp = "1.0", ClickCount = clicks, KeystrokesCount = 5, Distance = 40 };
        await recorder.SendActivityEvents([Event(0, "ledger.exe", 3), Event(2, "ledger.exe", 1), Event(4, "mail.exe", 2), Event(6, "mail.exe", 4)]);
        // the agent's events are written in batches of up to ten seconds
        var url = $"api/v0/workday-photo/{unit.Id}/apps?from={day:yyyy-MM-dd}&to={day:yyyy-MM-dd}";
        for (var i = 0; i < 40 && (await Json(await client.GetAsync(url))).GetProperty("apps").GetArrayLength() == 0; i++) await Task.Delay(1000);
        return (unit, day);
    });

    /// <summary>
    /// A user whom an access rule gives only the task-mining view, used while access rules are switched on: on a start of its
    /// own on this server's databases, so that the other tests' server keeps the seeded settings.
    /// </summary>
    static Task AsViewerAsync(ServerFixture server, Func<HttpClient, Task> use) => server.AgainAsync(async again =>
    {
        var admin = await again.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        var (viewer, id) = await again.UserClientAsync(admin, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        await Json(await admin.PostAsJsonAsync("api/v0/access-rules", new { enable = true, name = Unique("Views task mining"), permissionKeys = new[] { "permission.task-mining.module.view" },
            userFilters = new[] { new { type = 1, @operator = "Equals", equal = new[] { id } } }, resources = Array.Empty<object>() }));
        Task Rules(bool on) => Json(admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
            { ["securityrules"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = on ? "true" : "false" } } } }));
        await Rules(true);
        try { await use(viewer); }
        finally { await Rules(false); }
    });

    static async Task<HttpResponseMessage> Ok(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response;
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
    static Task<(int logId, Guid[] screenshots)> UploadAsync(HttpClient admin, TaskRecorderConnection recorder, TaskRecorderUnit unit, int seriesId,
        params (string process, string content)[] clicks) => UploadAsync(admin, recorder, unit, seriesId, 0, clicks);

    /// <summary>As above, the clicks at this position (the recorder's default, 0; none, null, when it has no display).</summary>
    static async Task<(int logId, Guid[] screenshots)> UploadAsync(HttpClient admin, TaskRecorderConnection recorder, TaskRecorderUnit unit, int seriesId,
        int? position, params (string process, string content)[] clicks)
    {
        var start = DateTime.UtcNow.AddMinutes(-1);
        var events = clicks.Select((c, i) => new UserEventViewModel
        {
            EventType = EventType.LeftClick, ProcessName = c.process, WindowTitle = c.process + " window", ControlType = "button",
            ControlContent = c.content, ScreenshotId = Guid.NewGuid(), EventTime = start.AddSeconds(i + 1), RecorderMode = TaskRecorderMode.Dialog,
            X = position, Y = position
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
    public async Task Recorder_registers_authorizes_beats_reads_its_policy_and_uploads_a_record_with_two_screenshots()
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

        // the record's events carry no cursor position (the recorder sends none without a display): both are stored
        var (logId, shots) = await UploadAsync(client, recorder, unit, seriesId, null, ("invoices.exe", "Open"), ("invoices.exe", "Pay"));
        await recorder.SendScreenshots(shots.ToDictionary(id => id, _ => Png));
        var log = await Json(await client.GetAsync($"api/v0/task-record/log-details?logId={logId}"));
        var events = log.GetProperty("userEvents").EnumerateArray().OrderBy(e => e.GetProperty("eventTime").GetDateTime()).ToList();
        Assert.Equal(["Open", "Pay"], events.Select(e => e.GetProperty("controlContent").GetString()));
        var shot = await client.GetAsync($"api/v0/task-record/action-screenshot?screenshotId={events[1].GetProperty("screenshotId").GetGuid()}");
        Assert.Equal(Png, await shot.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_second_authorization_without_the_recorders_secret_is_refused()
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
    public async Task A_hidden_recorder_installed_again_is_authorized_and_listed_again()
    {
        if (await admin.Value is not var (_, client)) return;
        var recorder = Recorder(client);
        var unit = await recorder.RegisterTaskRecorder(new RegisterRequestModel("g1-again", "UTC", "g1-again-device"));
        await recorder.Authorize(new AuthRequestModel(unit.GuidIdentifier.ToString()));
        await Json(await client.DeleteAsync($"api/v0/task-recorder/hide-recorders?ids={unit.Id}"));
        // installed again on that machine: the same recorder, its secret cleared, is authorized anew
        Assert.Equal(unit.GuidIdentifier, (await recorder.RegisterTaskRecorder(new RegisterRequestModel("g1-again", "UTC", "g1-again-device"))).GuidIdentifier);
        Assert.Equal(64, (await recorder.Authorize(new AuthRequestModel(unit.GuidIdentifier.ToString()))).SecretKey.Length);
        Assert.Single((await Json(await client.GetAsync("api/v0/task-recorder/?searchString=g1-again"))).GetProperty("data").EnumerateArray());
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

        // the recorder's own hub client (010), its calls awaited to their ends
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
    public async Task Project_made_with_a_series_imported_and_its_log_added_then_copied_and_archived()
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
    public async Task Project_renamed_and_its_dashboard_url_set_by_its_editor()
    {
        if (await admin.Value is not var (_, client)) return;
        var project = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "H1 orders" }))).GetGuid();
        Assert.True((await client.PutAsJsonAsync("api/v0/task-recorder-projects/", new { id = project, name = "H1 orders renamed" })).IsSuccessStatusCode);
        Assert.True((await client.PostAsJsonAsync("api/v0/task-recorder-projects/dashboard-url", new { id = project, dashboardSourceUrl = "https://bi.example/orders" })).IsSuccessStatusCode);
        var details = await Json(await client.GetAsync($"api/v0/task-recorder-projects/details?projectId={project}"));
        Assert.Equal(("H1 orders renamed", "https://bi.example/orders"), (details.GetProperty("name").GetString(), details.GetProperty("dashboardSourceUrl").GetString()));
    }

    [Fact]
    public async Task Series_listed_and_its_logs_RPA_script_holds_the_recorded_actions()
    {
        if (await admin.Value is not var (_, client)) return;
        var (recorder, unit, seriesId) = await RegisteredAsync(client, "g4-pc");
        Assert.Contains((await Json(await client.GetAsync("api/v0/tr/task-record-series"))).EnumerateArray(), s => s.GetProperty("id").GetInt32() == seriesId);
        var (logId, _) = await UploadAsync(client, recorder, unit, seriesId, ("invoices.exe", "Approve invoice"));
        var script = await client.GetAsync($"api/v0/task-record/log-rpa-script?logId={logId}&fileName=approve");
        Assert.Equal("approve.evvivio", script.Content.Headers.ContentDisposition?.FileName);
        Assert.Contains("Approve invoice", await script.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Auto_classifying_a_log_whose_action_catalogue_is_not_set_is_refused()
    {
        if (await admin.Value is not var (_, client)) return;
        var (_, log) = await ProjectWithLogAsync(client, "h2-other", ("invoices.exe", "Open"));
        var response = await client.PostAsync($"api/v0/task-recorder-project-logs/auto-classify-events?logId={log.GetProperty("id").GetGuid()}", null);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Contains("ActionCatalogNotSet", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Marked_actions_are_the_projects_actions_systems_FTE_and_process_graph()
    {
        if (await admin.Value is not var (server, client)) return;
        var (project, log) = await ProjectWithLogAsync(client, "h1-graph", ("invoices.exe", "Open"), ("invoices.exe", "Pay"), ("mail.exe", "Send"));
        await MarkAsync(client, log, "Pay an invoice", 0, 1);
        await MarkAsync(client, log, "Send the invoice", 2, 2);
        var actions = await Json(await client.PostAsJsonAsync($"api/v0/task-recorder-projects/action-templates?projectId={project}", Array.Empty<string>()));
        Assert.Equal([("Pay an invoice", 2.0), ("Send the invoice", 1.0)], actions.EnumerateArray()
            .Select(a => (a.GetProperty("name").GetString(), a.GetProperty("eventsCount").GetDouble())).OrderBy(a => a.Item1));
        Assert.Equal(["invoices.exe", "mail.exe"], (await Json(await client.GetAsync($"api/v0/task-recorder-projects/systems?projectId={project}"))).EnumerateArray().Select(x => x.GetString()).Order());

        // the FTE estimate: the precalculated steps, then the analyst's estimate saved and read back
        Assert.Equal(2, (await Json(await client.GetAsync($"api/v0/task-recorder-projects/fte-precalculations?projectId={project}"))).GetProperty("stepsCount").GetDouble());
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/fte-process", new { projectId = project, stepsCount = "2", decisionsCount = "0", transactionsCount = 40, systems = new[] { new { name = "invoices.exe" } } }));
        var estimate = await Json(await client.GetAsync($"api/v0/task-recorder-projects/fte-process?projectId={project}"));
        Assert.Equal((40, "invoices.exe"), (estimate.GetProperty("transactionsCount").GetInt32(), Assert.Single(estimate.GetProperty("systems").EnumerateArray()).GetProperty("name").GetString()));

        // the process graph of the actions: start, the two actions in their order, end
        var graph = await Json(await client.GetAsync($"api/v0/task-recorder-projects/{project}/process-graph"));
        Assert.Equal(["Start-Pay an invoice", "Pay an invoice-Send the invoice", "Send the invoice-End"], graph.GetProperty("edges").EnumerateArray().Select(e => e.GetProperty("id").GetString()));

        // an action is not deleted by a user who only views task mining, nor under another project
        var pay = actions.EnumerateArray().Single(a => a.GetProperty("name").GetString() == "Pay an invoice").GetProperty("id").GetGuid();
        var other = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = Unique("Other project ") }))).GetGuid();
        await AsViewerAsync(server, async viewer =>
        {
            await Json(await viewer.PostAsJsonAsync($"api/v0/task-recorder-projects/action-templates?projectId={project}", Array.Empty<string>()));
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync($"api/v0/task-recorder-projects/action?projectId={project}&actionId={pay}")).StatusCode);
        });
        await Json(await client.DeleteAsync($"api/v0/task-recorder-projects/action?projectId={other}&actionId={pay}"));
        Assert.Equal(["Pay an invoice", "Send the invoice"], (await Json(await client.PostAsJsonAsync($"api/v0/task-recorder-projects/action-templates?projectId={project}", Array.Empty<string>())))
            .EnumerateArray().Select(a => a.GetProperty("name").GetString()).Order());

        // the estimate's average time, the mean over the actions of each one's mean node time: "Pay an invoice" found once
        // more in the log, taking 3 s (after its 1 s), has a mean of 2 s, "Send the invoice" 0 s
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            db.Add(new WelveLia.Domain.TaskRecorder.Entities.TaskRecorderProjectLogNode { Id = Guid.NewGuid(), NodeType = WelveLia.Domain.Common.Enums.LogNodeType.Task, ActionId = pay,
                SourceLogId = log.GetProperty("id").GetGuid(), SecondsCost = 3, EventTime = DateTime.UtcNow });
            await db.SaveChangesAsync();
            Assert.Equal(1, (await scope.ServiceProvider.GetRequiredService<WelveLia.Services.Interfaces.IProcessEstimateService>()
                .GetExtendedFteProcessEstimateByProjectId(new(), project)).AverageTime);
        }
    }

    [Fact]
    public async Task Project_exported_to_a_map_a_DAS_document_and_its_logs_marked_actions()
    {
        if (await admin.Value is not var (server, client)) return;
        var (project, log) = await ProjectWithLogAsync(client, "h3-pc", ("invoices.exe", "Open"), ("invoices.exe", "Pay"), ("mail.exe", "Send"));
        await MarkAsync(client, log, "Pay an invoice", 0, 1);
        await MarkAsync(client, log, "Send the invoice", 2, 2);
        var logId = log.GetProperty("id").GetGuid();
        // to a map: its canvas holds the actions in their order
        string[] Tasks(JsonElement nodes) => nodes.EnumerateArray().Where(n => n.GetProperty("type").GetString() == "task").Select(n => n.GetProperty("text").GetString()!).ToArray();
        var preview = await Json(await client.GetAsync($"api/v0/task-recorder-project-export/generate-preview?projectId={project}&exportType=DIRECT"));
        Assert.Equal(["Pay an invoice", "Send the invoice"], Tasks(preview.GetProperty("children")));
        var name = "H3 map " + Guid.NewGuid().ToString("N")[..8];
        await Json(await client.PostAsync($"api/v0/task-recorder-project-export/export-to-canvas?projectId={project}&exportType=DIRECT&level=1&name={Uri.EscapeDataString(name)}", null));
        Guid mapId;
        using (var scope = server.Services.CreateScope())
            mapId = await scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().Maps.Where(m => m.Title == name).Select(m => m.Id).SingleAsync();
        // the projection worker writes the canvas after the export answers
        var canvas = (await Until(() => Json(client.GetAsync($"api/v0/query/maps/{mapId}/canvas")), c => c.GetProperty("nodes").EnumerateArray().Count(n => n.GetProperty("type").GetString() == "task") == 2)).GetProperty("nodes").EnumerateArray()
            .Where(n => n.GetProperty("type").GetString() == "task").OrderBy(n => n.GetProperty("position").GetProperty("x").GetDouble());
        Assert.Equal(["Pay an invoice", "Send the invoice"], canvas.Select(n => n.GetProperty("data").GetProperty("label").GetString()));

        // the DAS document and the log's export of its marked actions: Word documents that name the actions
        static async Task<string> Word(HttpResponseMessage response)
        {
            using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await (await Ok(response)).Content.ReadAsByteArrayAsync()));
            return await new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEndAsync();
        }
        static IEnumerable<string> Texts(string xml) => System.Text.RegularExpressions.Regex.Matches(xml, "<w:t[^>]*>([^<]*)</w:t>").Select(m => m.Groups[1].Value);
        var das = await Word(await client.PostAsJsonAsync("api/v0/task-recorder-projects/export-das-template",
            new { projectId = project, referenceLogsIds = new[] { logId }, fileName = "das", numbersInPages = true, imageData = "" }));
        // the process, its high-level steps, then each step with its events
        Assert.Equal(["Project h3-pc", "Pay an invoice", "Send the invoice", "Pay an invoice"], Texts(das).Take(4));
        Assert.Equal(2, Texts(das).Count(t => t == "Send the invoice"));
        var marked = await Word(await client.GetAsync($"api/v0/task-recorder-project-logs/export?logId={logId}&exportType=MarkedLogs&exportFormat=RTF"));
        // a section an action, its events with their screenshots
        Assert.Equal(["Pay an invoice", "Send the invoice"], Texts(marked).Where(t => t.EndsWith("invoice")));
        Assert.Equal(3, System.Text.RegularExpressions.Regex.Count(marked, "<w:drawing>"));
    }

    [Fact]
    public async Task Fleet_listed_deactivated_activated_linked_to_a_department_hidden_and_restored()
    {
        if (await admin.Value is not var (server, client)) return;
        var (recorder, unit, _) = await RegisteredAsync(client, "g2-pc");
        // the versions the recorders' heartbeats name (written by the recurring job): one newer and one older than the
        // setting's lowest (the recorder's own, 1.0.0.0); only the older one is flagged obsolete
        var (older, olderUnit, _) = await RegisteredAsync(client, "g2-old");
        await recorder.SendHeartbeat(new HeartbeatRequest { RecorderGuid = unit.GuidIdentifier, RecorderVersion = "1.2.0", TimeZoneId = "UTC" });
        await older.SendHeartbeat(new HeartbeatRequest { RecorderGuid = olderUnit.GuidIdentifier, RecorderVersion = "0.9.5", TimeZoneId = "UTC" });
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ITaskRecorderService>().PutRecordersHeartbeatFromCache();
        var fleet = (await Json(await client.GetAsync("api/v0/task-recorder/?searchString=g2-"))).GetProperty("data").EnumerateArray()
            .ToDictionary(r => r.GetProperty("name").GetString()!, r => (r.GetProperty("version").GetString(), r.GetProperty("isVersionObsolete").GetBoolean()));
        Assert.Equal([("1.2.0", false), ("0.9.5", true)], new[] { fleet["g2-pc"], fleet["g2-old"] });

        async Task<JsonElement> Listed() => Assert.Single((await Json(await client.GetAsync("api/v0/task-recorder/?searchString=g2-pc"))).GetProperty("data").EnumerateArray());
        Assert.True((await Listed()).GetProperty("activated").GetBoolean());

        await Json(await client.PostAsJsonAsync("api/v0/task-recorder/deactivate-recorders", new { ids = new[] { unit.Id }, isDeactivateLightLicense = true, isDeactivateDarkLicense = true }));
        Assert.Equal((false, false), ((await Listed()).GetProperty("activated").GetBoolean(), (await Listed()).GetProperty("lightRecorderLicensed").GetBoolean()));
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder/activate", new { ids = new[] { unit.Id }, lightRecorderLicensed = true }));
        Assert.Equal((true, true, false), ((await Listed()).GetProperty("activated").GetBoolean(), (await Listed()).GetProperty("lightRecorderLicensed").GetBoolean(), (await Listed()).GetProperty("darkRecorderLicensed").GetBoolean()));

        await Json(await client.PutAsJsonAsync("api/v0/task-recorder/link-to-ohs", new { recorderId = unit.Id, departmentId = "accounts", departmentValue = "Accounts", positionId = "clerk", positionValue = "Clerk" }));
        Assert.Equal(("Accounts", "Clerk"), ((await Listed()).GetProperty("department").GetString(), (await Listed()).GetProperty("position").GetString()));
        Assert.Contains("Accounts", (await Json(await client.GetAsync("api/v0/task-recorder/departments"))).EnumerateArray().Select(d => d.GetString()));
        // unlinked, then an id that no recorder has unlinked as well (nothing to unlink)
        await Json(await client.PutAsJsonAsync("api/v0/task-recorder/unlink-from-ohs", new { recorderIds = new[] { unit.Id } }));
        Assert.Equal(("", ""), ((await Listed()).GetProperty("department").GetString(), (await Listed()).GetProperty("position").GetString()));
        Assert.Equal("RecorderUnlinkedFromOhs", (await Json(await client.GetAsync("api/v0/get-notifications")))[0].GetProperty("description").GetString());
        await Json(await client.PutAsJsonAsync("api/v0/task-recorder/unlink-from-ohs", new { recorderIds = new[] { -1 } }));

        await Json(await client.DeleteAsync($"api/v0/task-recorder/hide-recorders?ids={unit.Id}"));
        Assert.Contains((await Json(await client.GetAsync("api/v0/task-recorder/hidden"))).EnumerateArray(), r => r.GetProperty("recorderName").GetString() == "g2-pc");
        Assert.Empty((await Json(await client.GetAsync("api/v0/task-recorder/?searchString=g2-pc"))).GetProperty("data").EnumerateArray());
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder/restore", new[] { unit.Id }));
        Assert.Equal("g2-pc", (await Listed()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Working_programs_added_exported_imported_grouped_and_deleted()
    {
        if (await admin.Value is not var (server, client)) return;
        async Task<Dictionary<string, JsonElement>> Programs() => (await Json(await client.GetAsync("api/v0/working-programs/get-working-programs")))
            .EnumerateArray().ToDictionary(p => p.GetProperty("processName").GetString()!);
        await Json(await client.PostAsJsonAsync("api/v0/working-programs/add-working-program", new { processName = "ledger.exe", name = "Ledger", description = "The ledger", departments = new[] { new { id = "wp-accounts", name = "Accounts" } } }));
        Assert.Equal("Ledger", (await Programs())["ledger.exe"].GetProperty("name").GetString());
        // the organizational structure deleted: every program unlinked from its departments (the OHS consumer's job, run now)
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IWorkingProgramOhsService>().UnlinkAllProgramsFromOhs(
                Guid.Parse(await scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().Users.Where(u => u.UserName == "admin").Select(u => u.Id).SingleAsync()));
        Assert.Empty((await Programs())["ledger.exe"].GetProperty("departments").EnumerateArray());

        // the catalogue exported: a workbook that names the program
        using (var zip = new System.IO.Compression.ZipArchive(await (await Ok(await client.GetAsync("api/v0/working-programs/export-working-programs"))).Content.ReadAsStreamAsync()))
            Assert.Contains(zip.Entries.Where(e => e.FullName.EndsWith(".xml")), e => new StreamReader(e.Open()).ReadToEnd().Contains("ledger.exe"));

        // a catalogue imported from a CSV file the admin uploads
        var form = new MultipartFormDataContent
        {
            { new StringContent("{\"fileType\":5}"), "request" },
            { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("application_name;name;description\nbooks.exe;Books;Accounting books\n")), "file", "programs.csv" }
        };
        var upload = await Json(await client.PostAsync("api/v0/download-wizard/upload-file", form));
        Assert.True((await Json(await client.PostAsJsonAsync("api/v0/working-programs/import-working-programs",
            new { fileName = upload.GetProperty("fileName").GetString(), cacheSourceConfigName = upload.GetProperty("cacheSourceConfigName").GetString() }))).GetBoolean());
        Assert.Equal("Books", (await Programs())["books.exe"].GetProperty("name").GetString());

        // a program group assigned to both
        var group = (await Json(await client.PostAsJsonAsync("api/v0/program-groups", new { name = "Finance" }))).GetProperty("id").GetGuid();
        var programs = await Programs();
        await Json(await client.PutAsJsonAsync("api/v0/program-groups/assign", new { groupId = group, programIds = new[] { programs["ledger.exe"].GetProperty("id").GetInt32(), programs["books.exe"].GetProperty("id").GetInt32() } }));
        programs = await Programs();
        Assert.Equal(["Finance", "Finance"], new[] { "ledger.exe", "books.exe" }.Select(p => programs[p].GetProperty("group").GetProperty("name").GetString()));

        // and deleted from the catalogue
        foreach (var p in new[] { "ledger.exe", "books.exe" })
            await Json(await client.DeleteAsync($"api/v0/working-programs/delete-working-program?id={programs[p].GetProperty("id").GetInt32()}"));
        Assert.DoesNotContain("books.exe", (await Programs()).Keys);
    }

    [Fact]
    public async Task Calendar_set_exported_imported_and_synced_recording_rule_in_the_recorders_policy()
    {
        if (await admin.Value is not var (server, client)) return;
        var (recorder, unit, _) = await RegisteredAsync(client, "g3-pc");
        async Task<JsonElement> Calendar() => Assert.Single((await Json(await client.GetAsync("api/v0/task-recorder-calendar?searchString=g3-pc"))).GetProperty("data").EnumerateArray());
        var day = DateTime.UtcNow.Date;
        await Json(await client.PutAsJsonAsync("api/v0/task-recorder-calendar", new { recorderIds = new[] { unit.Id }, workStart = day.AddHours(8), workEnd = day.AddHours(17),
            breakStart = day.AddHours(12), breakEnd = day.AddHours(13), weekendDays = new[] { "Saturday", "Sunday" },
            vacations = new[] { new { start = day.AddDays(10), end = day.AddDays(20), name = "Summer", isProductive = false } } }));
        (string, string, string, DateTime) Schedule(JsonElement c) => (c.GetProperty("workStart").GetDateTime().ToString("HH:mm"), c.GetProperty("breakEnd").GetDateTime().ToString("HH:mm"),
            string.Join(",", c.GetProperty("weekendDays").EnumerateArray().Select(d => d.GetString())), Assert.Single(c.GetProperty("vacations").EnumerateArray()).GetProperty("start").GetDateTime());
        var set = Schedule(await Calendar());
        Assert.Equal(("08:00", "13:00", "Saturday,Sunday", day.AddDays(10)), set);
        // a user who views task mining reads it, and neither resets nor changes it
        await AsViewerAsync(server, async viewer =>
        {
            await Json(await viewer.GetAsync("api/v0/task-recorder-calendar?searchString=g3-pc"));
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync($"api/v0/task-recorder-calendar/{unit.Id}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PutAsJsonAsync("api/v0/task-recorder-calendar", new { recorderIds = new[] { unit.Id }, workStart = day.AddHours(6) })).StatusCode);
        });
        Assert.Equal(set, Schedule(await Calendar()));

        // exported, reset, and imported back from the exported workbook (its columns matched in the upload wizard)
        var workbook = await (await Ok(await client.GetAsync("api/v0/task-recorder-calendar/export?searchString=g3-pc"))).Content.ReadAsByteArrayAsync();
        await Json(await client.DeleteAsync($"api/v0/task-recorder-calendar/{unit.Id}"));
        Assert.Equal(JsonValueKind.Null, (await Calendar()).GetProperty("workStart").ValueKind);
        var upload = await Json(await client.PostAsync("api/v0/download-wizard/upload-file", new MultipartFormDataContent
            { { new StringContent("{\"fileType\":4}"), "request" }, { new ByteArrayContent(workbook), "file", "schedules.xlsx" } }));
        var cached = upload.GetProperty("cacheSourceConfigName").GetString();
        await Json(await client.PostAsJsonAsync("api/v0/download-wizard/cache-selected-match-columns", new { cacheSourceConfigName = cached,
            matchColumns = new[] { "recorder_name", null, null, "work_start", "work_end", "break_start", "break_end", "weekend_days", "vacations" }
                .Select((c, i) => new { fileIndexColumn = i, columnName = c }).Where(c => c.columnName != null) }));
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder-calendar/import", new { fileName = upload.GetProperty("fileName").GetString(), cacheSourceConfigName = cached, utcOffsetMinutes = 0 }));
        Assert.Equal(set, Schedule(await Calendar()));

        // synced with an external calendar (iCalendar over HTTP): its meeting becomes an absence
        var calendarHost = WebApplication.CreateSlimBuilder();
        calendarHost.WebHost.UseUrls("http://127.0.0.1:0");
        await using var calendarApp = calendarHost.Build();
        var start = day.AddDays(1).AddHours(10);
        calendarApp.MapGet("/team.ics", () => Results.Text($"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//team//EN\r\nBEGIN:VEVENT\r\nUID:g3-review\r\nDTSTAMP:{start:yyyyMMdd'T'HHmmss'Z'}\r\n" +
            $"DTSTART:{start:yyyyMMdd'T'HHmmss'Z'}\r\nDTEND:{start.AddHours(1):yyyyMMdd'T'HHmmss'Z'}\r\nSUMMARY:Quarterly review\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", "text/calendar"));
        await calendarApp.StartAsync();
        await Json(await client.PostAsJsonAsync("api/v0/task-recorder-calendar/sync", new { recorderIds = new[] { unit.Id }, externalCalendarUrl = calendarApp.Urls.First() + "/team.ics" }));
        var absences = (await Calendar()).GetProperty("externalAbsences");
        for (var i = 0; i < 80 && absences.GetArrayLength() == 0; i++, await Task.Delay(500)) // a background job (the job storage is polled each 15 s)
            absences = (await Calendar()).GetProperty("externalAbsences");
        Assert.Equal(["Quarterly review"], absences.EnumerateArray().Select(a => a.GetProperty("name").GetString()));

        // a recording rule for this recorder: no screenshots in the dialog mode, which its policy then holds
        var rule = await Json(await client.PostAsJsonAsync("api/v0/recording-rules", new { enable = true, name = "No screenshots at g3",
            recorderFilters = new[] { new { type = 3, @operator = 6, equal = new[] { unit.GuidIdentifier.ToString() } } },
            prohibitions = new[] { new { prohibitionKey = "Dialog.Screenshot", exceptions = Array.Empty<object>() } } }));
        Assert.Equal("No screenshots at g3", (await Json(await client.GetAsync($"api/v0/recording-rules/{rule.GetGuid()}"))).GetProperty("name").GetString());
        Assert.Equal(RestrictionScope.Full, (await recorder.GetRecorderPolicy(unit.Id)).Restrictions[TaskRecorderMode.Dialog][EventCategory.Screenshot].Scope);
    }

    [Fact]
    public async Task Activity_events_sent_by_the_recorders_client_are_summarised_by_app_in_the_workday_photo_and_exported_as_programs()
    {
        if (await activity.Value is not var (unit, day)) return;
        var client = (await admin.Value)!.Value.admin;
        var apps = (await Json(await client.GetAsync($"api/v0/workday-photo/summary/apps?from={day:yyyy-MM-dd}&to={day:yyyy-MM-dd}"))).GetProperty("apps");
        // no working program names them: ledger.exe 2 + 2 minutes to the next events, mail.exe 2 and a minute for the last one
        var hours = apps.EnumerateArray().ToDictionary(a => a.GetProperty("app").GetString()!, a => Math.Round(a.GetProperty("unproductiveHours").GetDouble() * 60, 6));
        Assert.Equal(new Dictionary<string, double> { ["ledger.exe"] = 4, ["mail.exe"] = 3 }, hours);
        Assert.Equal(hours, (await Json(await client.GetAsync($"api/v0/workday-photo/{unit.Id}/apps?from={day:yyyy-MM-dd}&to={day:yyyy-MM-dd}"))).GetProperty("apps")
            .EnumerateArray().ToDictionary(a => a.GetProperty("app").GetString()!, a => Math.Round(a.GetProperty("totalHours").GetDouble() * 60, 6)));

        // the dark recorder's programs export: a workbook row a program
        using var zip = new System.IO.Compression.ZipArchive(await (await Ok(await client.GetAsync("api/v0/dark-recorder/export-activity-programs?includeUrls=false"))).Content.ReadAsStreamAsync());
        var sheet = await new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEndAsync();
        Assert.Contains("<x:v>ledger.exe</x:v>", sheet);
        Assert.Contains("<x:v>mail.exe</x:v>", sheet);
    }

    [Fact]
    public async Task Markup_started_on_a_log_classifies_its_events_through_the_language_model_into_an_action()
    {
        if (await admin.Value is not var (server, _) || await ai.Value is not { } client) return;
        var (project, log) = await ProjectWithLogAsync(client, "h2-ai", ("invoices.exe", "Open"), ("invoices.exe", "Pay"));
        var logId = log.GetProperty("id").GetGuid();
        // the model names events by their numbers (a recorder's are its events' rows, from 1); the stand-in's answer, an
        // instance of the asked form, names event 0: the log's first event is numbered so
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().TaskRecorderProjectLogEvents
                .Where(e => e.SourceLogId == logId && e.Info == "Open").ExecuteUpdateAsync(s => s.SetProperty(e => e.EventId, 0));
        await Json(await client.PostAsync($"api/v0/task-recorder-projects/start-markup?projectId={project}&logId={logId}", null));
        // a background job (the job storage is polled each 15 s)
        var actions = default(JsonElement);
        for (var i = 0; i < 80 && (actions = await Json(await client.PostAsJsonAsync($"api/v0/task-recorder-projects/action-templates?projectId={project}", Array.Empty<string>()))).GetArrayLength() == 0; i++)
            await Task.Delay(500);
        var action = Assert.Single(actions.EnumerateArray());
        Assert.Equal(1, action.GetProperty("eventsCount").GetDouble());
        // its name the model's (the stand-in's: the request it was sent, the log's events in it)
        Assert.Contains("invoices.exe", action.GetProperty("name").GetString());
        var events = (await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/details?logId={logId}"))).GetProperty("logEvents").EnumerateArray()
            .OrderBy(e => e.GetProperty("eventTime").GetDateTime()).Select(e => e.GetProperty("markedEventNodeId").ValueKind != JsonValueKind.Null);
        Assert.Equal([true, false], events);
    }

    [Fact]
    public async Task Programs_that_recorders_ran_are_classified_through_the_language_model()
    {
        if (await activity.Value is null || await ai.Value is not { } client) return;
        await Ok(await client.PostAsync("api/v0/working-programs/classify-programs-with-ai", null));
        for (var i = 0; i < 80 && (await Json(await client.GetAsync("api/v0/working-programs/get-classification-status"))).GetBoolean(); i++) await Task.Delay(500);
        // one program a batch from the stand-in (an instance of the asked form), its description the request: the programs to describe
        var program = Assert.Single((await Json(await client.GetAsync("api/v0/working-programs/get-classification-results"))).EnumerateArray());
        Assert.Contains("ledger.exe", program.GetProperty("description").GetString());
        Assert.Contains("mail.exe", program.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Universal_project_finds_its_recorders_processes_in_their_gray_records_exports_them_and_a_hypothesis_confirmed()
    {
        // (ClickHouse, where the gray records' events go, holding its tables)
        if (await activity.Value is null || await admin.Value is not var (server, _) || await ai.Value is not { } client) return;
        // the project's actions, marked on a dialog log of its recorder
        var (recorder, unit, seriesId) = await RegisteredAsync(client, "h2-universal");
        var (logId, _) = await UploadAsync(client, recorder, unit, seriesId, ("ledger.exe", "Open"), ("ledger.exe", "Pay"), ("mail.exe", "Send"));
        var project = (await Json(await client.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "H2 universal invoices" }))).GetGuid();
        await Json(await client.PostAsync($"api/v0/task-record/add-log-to-project?logId={logId}&projectId={project}", null));
        var log = Assert.Single((await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/?projectId={project}"))).EnumerateArray());
        log = await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/details?logId={log.GetProperty("id").GetGuid()}"));
        await MarkAsync(client, log, "Pay an invoice", 0, 1);
        await MarkAsync(client, log, "Send the invoice", 2, 2);
        await Ok(await client.PutAsync($"api/v0/task-recorder-universal/projects-recorders?projectId={project}&recorderIds={unit.Id}", null));

        // its gray record (no series) of a day long past, out of the operations analysis' window: the routine three
        // times, six notes typed between two rounds
        var start = DateTime.UtcNow.Date.AddDays(-40).AddHours(9);
        var events = Enumerable.Range(0, 3).SelectMany(round => new[] { ("ledger.exe", "Open"), ("ledger.exe", "Pay"), ("mail.exe", "Send") }
                .Concat(Enumerable.Range(1, round < 2 ? 6 : 0).Select(n => ("notes.exe", $"Note line {n}"))))
            .Select((c, i) => new UserEventViewModel { EventType = EventType.LeftClick, ProcessName = c.Item1, WindowTitle = c.Item1 + " window", ControlType = "button",
                ControlContent = c.Item2, EventTime = start.AddSeconds(i), RecorderMode = TaskRecorderMode.Dark }).ToList();
        await recorder.SendTaskRecord(new TaskRecord { RecorderId = unit.Id, StartTime = start, EndTime = start.AddSeconds(events.Count),
            RecordMetadata = [new() { RecorderId = unit.Id }], UserEvents = events });
        // its events are written in batches of up to ten seconds (to ClickHouse after the record)
        using (var scope = server.Services.CreateScope())
        {
            var gray = scope.ServiceProvider.GetRequiredService<WelveLia.Infrastructure.Clickhouse.Repositories.IGrayLogRepository>();
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            for (var i = 0; i < 60; i++, await Task.Delay(500))
                if (await db.UserTaskRecords.Where(r => r.IsGrayRecord && r.RecordMetadata.Any(m => m.RecorderId == unit.Id)).Select(r => (int?)r.Id).FirstOrDefaultAsync() is { } record
                    && await gray.GetEventsCountInLog(record) == events.Count) break;
            // the daily load of the projects' logs, then their markup (a background job a log), run now
            await scope.ServiceProvider.GetRequiredService<ITaskRecorderUniversalService>().AddUniversalLogsToProject(project);
            await scope.ServiceProvider.GetRequiredService<IMarkupService>().MarkupUniversalLogs(project, CancellationToken.None);
        }
        var universal = Assert.Single((await Json(await client.GetAsync($"api/v0/task-recorder-universal/logs?projectId={project}"))).GetProperty("data").EnumerateArray());
        Assert.Equal((events.Count, (double)events.Count, project), (universal.GetProperty("eventsCount").GetInt32(), TimeSpan.Parse(universal.GetProperty("logDuration").GetString()!).TotalSeconds, universal.GetProperty("taskRecordProjectId").GetGuid()));
        var stats = default(JsonElement);
        for (var i = 0; i < 80 && (stats = await Json(await client.GetAsync($"api/v0/task-recorder-universal/process-stats?projectId={project}"))).GetProperty("total").GetInt32() == 0; i++)
            await Task.Delay(500);

        // a process a round: the recorder's three clicks, its two actions
        var processes = stats.GetProperty("data").EnumerateArray().ToList();
        Assert.Equal(3, processes.Count);
        Assert.All(processes, p => Assert.Equal(("h2-universal", 3, 2), (p.GetProperty("taskRecorder").GetProperty("name").GetString(),
            p.GetProperty("processEventsCount").GetInt32(), p.GetProperty("durationInSeconds").GetInt32())));
        var monitor = Assert.Single((await Json(await client.GetAsync($"api/v0/task-recorder-universal/monitors-list?projectId={project}"))).GetProperty("recorders").EnumerateArray());
        Assert.Equal((1, 3), (monitor.GetProperty("universalRecordsCount").GetInt32(), monitor.GetProperty("universalProcessesFoundCount").GetInt32()));

        // the project's event log: a row an action of each process, its next action and the recorder
        var csv = await (await Ok(await client.PostAsJsonAsync("api/v0/task-recorder-project-export/event-log", new { projectsIds = new[] { project }, format = "Csv" }))).Content.ReadAsStringAsync();
        var rows = csv.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(r => r.Split(';')).ToList();
        Assert.Equal(6, rows.Count);
        Assert.All(processes, p => Assert.Equal([("Pay an invoice", "Send the invoice"), ("Send the invoice", "")],
            rows.Where(r => r[0] == p.GetProperty("id").GetGuid().ToString()).Select(r => (r[1], r[2]))));
        Assert.All(rows, r => Assert.Equal("h2-universal", r[5]));

        // hypotheses generated by the model from the processes, then one confirmed (approved, its recommendation the
        // request, which names the hypothesis); the stand-in's instances hold the request, their strings sharing the 45
        // tokens set: the hypothesis' three fifteen words of it each (its start, the project's name), the approval's
        // recommendation twenty-two
        await AiSettingsAsync(client, 45);
        Guid id;
        try
        {
            await Ok(await client.PostAsJsonAsync("api/v0/task-mining-hypotheses/generate-hypotheses", new { projectId = project }));
            var generated = Assert.Single((await Json(await client.GetAsync($"api/v0/task-mining-hypotheses/get-all-hypotheses?projectId={project}&filter=ai"))).EnumerateArray());
            Assert.Contains("H2 universal invoices", generated.GetProperty("title").GetString());
            id = generated.GetProperty("id").GetGuid();
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("api/v0/task-mining-hypotheses/confirm-hypothesis", new { id })).StatusCode);
        }
        finally { await AiSettingsAsync(client); }
        var confirmed = await Json(await client.GetAsync($"api/v0/task-mining-hypotheses/get-hypothesis/{id}"));
        Assert.True(confirmed.GetProperty("isApproved").GetBoolean());
        Assert.Contains("H2 universal invoices", confirmed.GetProperty("recommendation").GetString());
    }

    [Fact]
    public async Task Project_log_deleted_with_its_markup_an_unknown_log_not_found()
    {
        if (await admin.Value is not var (_, client)) return;
        var (project, log) = await ProjectWithLogAsync(client, "h2-delete", ("invoices.exe", "Open"), ("invoices.exe", "Pay"));
        await MarkAsync(client, log, "Pay an invoice", 0, 1);
        var logId = log.GetProperty("id").GetGuid();
        await Ok(await client.DeleteAsync($"api/v0/task-recorder-project-logs/?id={logId}"));
        Assert.Empty((await Json(await client.GetAsync($"api/v0/task-recorder-project-logs/?projectId={project}"))).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v0/task-recorder-project-logs/details?logId={logId}")).StatusCode);
        var unknown = await client.DeleteAsync($"api/v0/task-recorder-project-logs/?id={Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task A_vacation_deleted_from_a_recorder_leaves_its_other_vacations_on_its_linked_monitor()
    {
        if (await admin.Value is not var (server, client)) return;
        var (_, monitor, _) = await RegisteredAsync(client, "calendar-base");
        var (_, linked, _) = await RegisteredAsync(client, "calendar-linked");
        await Ok(await client.PostAsync($"api/v0/task-recorder/link-to-another?recorderId={linked.Id}&linkToRecorderId={monitor.Id}", null));
        object Vacation(int month) => new { start = new DateTime(2026, month, 1, 0, 0, 0, DateTimeKind.Utc), end = new DateTime(2026, month, 10, 0, 0, 0, DateTimeKind.Utc), name = "", isProductive = false };
        await Ok(await client.PutAsJsonAsync("api/v0/task-recorder-calendar", new { recorderIds = new[] { monitor.Id }, vacations = new[] { Vacation(6), Vacation(8) } }));
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
        var june = await db.TaskRecorderAbsences.Where(a => a.TaskRecorderId == monitor.Id && a.Start.Month == 6).Select(a => a.Id).SingleAsync();
        // the June vacation deleted, no vacations sent
        await Ok(await client.PutAsJsonAsync("api/v0/task-recorder-calendar", new { recorderIds = new[] { monitor.Id }, deletedAbsenceIds = new[] { june } }));
        Assert.Equal([8], await db.TaskRecorderAbsences.Where(a => a.TaskRecorderId == linked.Id).Select(a => a.Start.Month).ToListAsync());
    }

    [Fact]
    public async Task A_recorder_silent_in_its_working_hours_raises_an_inactivity_alert()
    {
        // (ClickHouse, which the check reaches first, holding its tables)
        if (await activity.Value is null || await admin.Value is not var (server, client)) return;
        var (_, unit, _) = await RegisteredAsync(client, "g2-silent");
        await Json(await client.PutAsJsonAsync("api/v0/task-recorder/", new { id = unit.Id, name = "g2-silent", isDarkRecorder = true, isTickModeEnabled = true }));
        // on duty all day, every day: nothing sent since its registration
        var day = DateTime.UtcNow.Date;
        await Json(await client.PutAsJsonAsync("api/v0/task-recorder-calendar", new { recorderIds = new[] { unit.Id }, workStart = day, workEnd = day.AddHours(23).AddMinutes(59),
            weekendDays = Array.Empty<string>(), vacations = Array.Empty<object>() }));
        // the recurring health check (each five minutes), run now
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ITaskMiningMonitoringService>().CheckHealthTaskMining(CancellationToken.None);
        var infos = (await Json(await client.GetAsync("api/v0/task-recorder-monitoring/active-alerts"))).EnumerateArray()
            .SelectMany(a => a.GetProperty("monitoringAlertInfos").EnumerateArray()).Select(i => i.GetProperty("alertInfoKey").GetString()).ToList();
        Assert.Contains("NoDataFromMonitors", infos);
        Assert.Contains("NoDataFromMonitorsDarkMode", infos);
        Assert.True((await Json(await client.GetAsync("api/v0/task-recorder/?searchString=g2-silent"))).GetProperty("data")[0].GetProperty("hasDataIssues").GetBoolean());
    }
}
