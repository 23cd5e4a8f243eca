using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ClickHouse.Client.ADO;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using QLicenseCore;
using WelveLia.Services.TaskMining.Migrations.Base;
using Xunit;
using Xunit.Abstractions;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>
/// The recorders' activity in ClickHouse through the started server: its store is the ClickHouse stand-in
/// (stubs/ClickHouseHttp, chDB) on 127.0.0.1:8123 as appsettings.json names it, which .ci/run starts (else the first
/// test starts it with node, where its packages are installed). Without it the ClickHouse tests return, saying why.
/// </summary>
[Collection("Server")]
public class JobsClickHouseTests(ITestOutputHelper output)
{
    const int Port = 8123;
    static readonly string database = "srv_" + Guid.NewGuid().ToString("N")[..12] + "_ch";
    static readonly string connection = $"Host=127.0.0.1;Port={Port};Database={database};Username=default;Password=";

    /// <summary>A ClickHouse database of this run's own, as its PostgreSQL ones are: set before the shared server starts, dropped at the end.</summary>
#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void OwnDatabase()
    {
        Environment.SetEnvironmentVariable("TaskMiningSettings__ClickhouseConnection", connection);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            try { http.PostAsync($"http://127.0.0.1:{Port}/", new StringContent($"DROP DATABASE IF EXISTS {database}")).Wait(); } catch (Exception) { }
        };
    }

    internal static readonly Lazy<Task<string?>> standIn = new(StartStandInAsync);
    static Process? node;

    /// <summary>Null when the stand-in answers, else why it cannot.</summary>
    static async Task<string?> StartStandInAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        async Task<bool> Up() { try { return (await http.GetAsync($"http://127.0.0.1:{Port}/ping")).IsSuccessStatusCode; } catch (Exception) { return false; } }
        if (await Up()) return null;
        if (!OperatingSystem.IsLinux() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return "chDB, the ClickHouse stand-in's engine, is built for x86-64 Linux only";
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "WelveLia.slnx"))) dir = Path.GetDirectoryName(dir)!;
        dir = Path.Combine(dir, "stubs", "ClickHouseHttp");
        if (!Directory.Exists(Path.Combine(dir, "node_modules", "chdb")))
            return "the ClickHouse stand-in is not running and its packages are not installed (npm ci in stubs/ClickHouseHttp)";
        // its data in the stand-in's own folder; it stops when this process ends and its standard input closes
        node = Process.Start(new ProcessStartInfo("node", [Path.Combine(dir, "server.js"), Port.ToString(), "--exit-with-stdin"]) { RedirectStandardInput = true });
        for (var i = 0; i < 60 && !await Up(); i++) await Task.Delay(500);
        return await Up() ? null : "the ClickHouse stand-in did not start";
    }

    static readonly Lazy<Task<(ServerFixture server, HttpClient admin)?>> signedIn = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        return (server, await server.AdminClientAsync(PMLicenseTypes.Professional));
    });

    internal static readonly Lazy<Task<(ServerFixture server, HttpClient admin, HttpClient agent, int recorder)>> monitored = new(MonitorAsync);

    /// <summary>
    /// A recorder registers and authorizes as its agent does; then the admin switches process mining and task monitoring
    /// on, which queues the ClickHouse migrations (the recorders are copied then), and these are waited for.
    /// </summary>
    static async Task<(ServerFixture server, HttpClient admin, HttpClient agent, int recorder)> MonitorAsync()
    {
        var (server, admin) = (await signedIn.Value)!.Value;
        var agent = server.CreateClient();
        var registered = await Json(await agent.PostAsJsonAsync("api/v1/task-recorder-agent/register?machineName=ch-desk", new { machineName = "ch-desk", timeZoneId = "UTC", deviceId = "ch-device" }));
        var token = await Json(await agent.PostAsJsonAsync("api/v1/task-recorder-agent/authorize", new { guidIdentifier = registered.GetProperty("guidIdentifier").GetGuid() }));
        agent.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("token").GetString());

        object Enabled(bool on) => new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = on ? "true" : "false" } } };
        await Json(await admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { ["processmining"] = Enabled(true) }));
        // a switch of task monitoring to on queues the migrations (another class may have switched it on before process mining)
        foreach (var on in new[] { false, true })
            await Json(await admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { ["taskmonitor"] = Enabled(on) }));

        // the copy to ClickHouse and each later migration leave a row in app_migration_status
        var migrations = 1 + typeof(ManualMigration).Assembly.GetTypes().Count(t => t.IsSubclassOf(typeof(ManualMigration)) && !t.IsAbstract);
        var pg = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG")) { Database = server.Database }.ConnectionString;
        var states = new List<(string name, bool applied)>();
        for (var i = 0; i < 180 && (states.Count < migrations || !states.All(s => s.applied)); i++)
        {
            await Task.Delay(1000);
            await using var c = new NpgsqlConnection(pg);
            await c.OpenAsync();
            await using var exists = new NpgsqlCommand("SELECT to_regclass('public.app_migration_status') IS NOT NULL", c);
            if (!(bool)(await exists.ExecuteScalarAsync())!) continue;
            await using var read = new NpgsqlCommand("SELECT migration_name, is_applied FROM public.app_migration_status", c);
            await using var rows = await read.ExecuteReaderAsync();
            states.Clear();
            while (await rows.ReadAsync()) states.Add((rows.GetString(0), rows.GetBoolean(1)));
            Assert.DoesNotContain(states, s => !s.applied);
        }
        Assert.Equal(migrations, states.Count(s => s.applied));
        // a recorder registered after the copy (another class may have switched monitoring on first) reaches ClickHouse by the
        // transfer that its registration schedules five minutes on: run now, as the Hangfire dashboard's "trigger now"
        var id = registered.GetProperty("id").GetInt32();
        var storage = server.Services.GetRequiredService<JobStorage>();
        foreach (var job in storage.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(j => j.Value.Job.Method.Name == "ClickhouseTransferRecorderDepartments"))
            new BackgroundJobClient(storage).Requeue(job.Key);
        for (var i = 0; i < 60 && (await ClickHouseAsync($"SELECT Name FROM TaskRecorders WHERE Id = {id}")).Count == 0; i++) await Task.Delay(1000);
        return (server, admin, agent, id);
    }

    static async Task<List<string>> ClickHouseAsync(string sql)
    {
        await using var c = new ClickHouseConnection(connection);
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<string>();
        while (await reader.ReadAsync()) values.Add(Convert.ToString(reader.GetValue(0))!);
        return values;
    }

    async Task<bool> SkippedAsync()
    {
        if (Environment.GetEnvironmentVariable("WELVELIA_TEST_PG") is null) return true;
        if (await standIn.Value is { } reason)
        {
            output.WriteLine("Skipped: " + reason);
            return true;
        }
        return await signedIn.Value is null;
    }

    [Fact]
    public async Task Task_monitoring_switched_on_builds_the_ClickHouse_schema_and_copies_recorders_and_programs()
    {
        if (await SkippedAsync()) return;
        var (server, _, _, recorder) = await monitored.Value;

        var tables = await ClickHouseAsync("SELECT name FROM system.tables WHERE database = currentDatabase()");
        Assert.Superset(new HashSet<string> { "ActivityEvents", "UserEvents", "TaskRecorders", "WorkingPrograms", "EventWorkingProgram", "HoursOfWorkView", "bi_view", "recorder_calendar", "recorder_absences" }, tables.ToHashSet());
        Assert.Contains("длительность_рабочего_дня_плановая", await ClickHouseAsync("SELECT name FROM system.columns WHERE database = currentDatabase() AND table = 'bi_view'"));
        // the recorder and the working programs (the browsers the main migration writes) are read from PostgreSQL
        Assert.Equal(["ch-desk"], await ClickHouseAsync($"SELECT Name FROM TaskRecorders WHERE Id = {recorder}"));
        await using var pg = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG")) { Database = server.Database }.ConnectionString);
        await pg.OpenAsync();
        var programs = Convert.ToInt32(await new NpgsqlCommand("""SELECT count(*) FROM "BusinessKit"."WorkingPrograms" """, pg).ExecuteScalarAsync());
        Assert.True(programs > 0);
        Assert.Equal([programs.ToString()], await ClickHouseAsync("SELECT count() FROM WorkingPrograms"));
    }

    [Fact]
    public async Task A_recorders_activity_events_are_read_back_by_the_workday_photo()
    {
        if (await SkippedAsync()) return;
        var (_, admin, agent, recorder) = await monitored.Value;

        var day = DateTime.UtcNow.Date.AddDays(-1);
        object Event(int minute, int clicks) => new
        {
            taskRecorderId = recorder, eventTime = day.AddHours(9).AddMinutes(minute), previousEventTime = day.AddHours(9).AddMinutes(minute - 1),
            processName = "calc.exe", activeWindow = "Расчёт", isBrowser = false, clickCount = clicks, keystrokesCount = 4, distance = 90, versionApp = "1.0"
        };
        Assert.Equal(HttpStatusCode.Accepted, (await agent.PostAsJsonAsync("api/v1/task-recorder-agent/activity-events", new[] { Event(0, 3), Event(2, 1), Event(4, 2) })).StatusCode);

        // the agent's events are written in batches of up to ten seconds
        var url = $"api/v0/workday-photo/{recorder}/days?from={day:yyyy-MM-dd}&to={day:yyyy-MM-dd}";
        var days = (await Json(await admin.GetAsync(url))).GetProperty("days");
        for (var i = 0; i < 40 && days.GetArrayLength() == 0; i++)
        {
            await Task.Delay(1000);
            days = (await Json(await admin.GetAsync(url))).GetProperty("days");
        }
        var photo = Assert.Single(days.EnumerateArray());
        Assert.Equal(DateOnly.FromDateTime(day), DateOnly.Parse(photo.GetProperty("date").GetString()!));
        Assert.Equal(day.AddHours(9), photo.GetProperty("startTime").GetDateTime());
        Assert.Equal(day.AddHours(9).AddMinutes(4), photo.GetProperty("endTime").GetDateTime());
        Assert.Equal(4 / 60.0, photo.GetProperty("dayHours").GetDouble(), 6);
        // no working program matches calc.exe: 2 + 2 minutes to the next events, and a minute for the last one
        Assert.Equal(5 / 60.0, photo.GetProperty("unproductiveHours").GetDouble(), 6);
        Assert.Equal(0, photo.GetProperty("productiveHours").GetDouble());
    }

    [Fact]
    public async Task A_workday_photo_period_ending_before_it_starts_is_refused()
    {
        if (await signedIn.Value is not var (_, admin)) return;
        var response = await admin.GetAsync("api/v0/workday-photo/1/days?from=2026-03-10&to=2026-03-01");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("from must not be later than to", await response.Content.ReadAsStringAsync());
    }
}
