using System.Data.Common;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using QLicenseCore;
using Xunit;
using Xunit.Abstractions;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>
/// Operations analysis through the started server: three recorders send six days of gray records (the clicks and
/// typing of three routines) as their agents do, the OA pipeline mines them into an epoch with the LLM stand-in as its
/// model, and its processes, operations, clusters, employees, maps, hypotheses and automation candidates are read and changed.
/// Without the ClickHouse stand-in the tests return, saying why.
/// </summary>
[Collection("Server")]
public class JobsOperationsTests(ITestOutputHelper output)
{
    static readonly Lazy<Task<string>> llm = new(async () =>
    {
        var app = LlmEndpoint.Create(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/v1";
    });

    static readonly Lazy<Task<(ServerFixture server, HttpClient admin)?>> signedIn = new(async () =>
    {
        if (await JobsClickHouseTests.standIn.Value is not null || await ServerFixture.Shared is null) return null;
        var (server, _, _, _) = await JobsClickHouseTests.monitored.Value;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        return (server, await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit));
    });

    static readonly Lazy<Task<Mined>> mined = new(MineAsync);

    record Mined(HttpClient Admin, int[] Recorders, HttpClient[] Agents, DateOnly From, DateOnly To, JsonElement Health);

    /// <summary>A routine: its application, window and controls (type, name), one event each.</summary>
    static readonly (string app, string window, (string type, string name)[] controls)[] routines =
    [
        ("crm.exe", "CRM — Заявки", [("Button", "Создать заявку"), ("Edit", "Клиент"), ("Edit", "Сумма заявки"), ("Button", "Сохранить заявку")]),
        ("excel.exe", "Счета.xlsx — Excel", [("Button", "Новый счёт"), ("Edit", "Номер счёта"), ("Edit", "Сумма счёта"), ("Button", "Печать счёта")]),
        ("outlook.exe", "Новое сообщение — Outlook", [("Button", "Создать сообщение"), ("Edit", "Кому"), ("Edit", "Тема письма"), ("Button", "Отправить письмо")]),
        ("1cv8.exe", "1С — Платёжные поручения", [("Button", "Создать платёжку"), ("Edit", "Получатель"), ("Edit", "Сумма платежа"), ("Button", "Провести платёжку")]),
        ("bank.exe", "Клиент-банк — Выписка", [("Button", "Запросить выписку"), ("Edit", "Счёт банка"), ("Edit", "Период выписки"), ("Button", "Загрузить выписку")]),
        ("sbis.exe", "СБИС — Отчётность", [("Button", "Новый отчёт"), ("Edit", "Налоговый период"), ("Edit", "Инспекция"), ("Button", "Отправить отчёт")]),
    ];

    /// <summary>
    /// A recorder, its department and the routines of its rounds. On every third day the last two swap: no run of
    /// routines is then on most days but the routines themselves, so each routine is an operation of its own.
    /// </summary>
    static readonly (string name, string department, int[] routines)[] staff =
        [("oa-anna", "Продажи", [0, 1, 2]), ("oa-boris", "Бухгалтерия", [3, 4, 5]), ("oa-vera", "Бухгалтерия", [3, 4, 5])];

    /// <summary>
    /// The AI provider set to the LLM stand-in (chat and embeddings) as an admin sets it; three recorders register and send a
    /// gray record a day over six days (the pipeline reads processing start .. yesterday); the processing start is set, the
    /// pipeline run and waited for.
    /// </summary>
    static async Task<Mined> MineAsync()
    {
        var (server, admin) = (await signedIn.Value)!.Value;
        var url = await llm.Value;
        object Group() => new { settings = new Dictionary<string, object>
        {
            ["Provider"] = new { value = "openai" }, ["Endpoint"] = new { value = url }, ["ModelID"] = new { value = "stand-in" },
            ["ApiKey"] = new { type = "password", value = "stand-in-key" }
        } };
        await Json(await admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["chatAi"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" }, ["Completion"] = Group(), ["Embedding"] = Group() } }
        }));

        var to = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1);
        var from = to.AddDays(-5);
        var recorders = new List<int>();
        var agents = new List<HttpClient>();
        foreach (var (name, department, routineIds) in staff)
        {
            var agent = server.CreateClient();
            var registered = await Json(await agent.PostAsJsonAsync($"api/v1/task-recorder-agent/register?machineName={name}", new { machineName = name, timeZoneId = "UTC", deviceId = name + "-device" }));
            var token = await Json(await agent.PostAsJsonAsync("api/v1/task-recorder-agent/authorize", new { guidIdentifier = registered.GetProperty("guidIdentifier").GetGuid() }));
            agent.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.GetProperty("token").GetString());
            var recorder = registered.GetProperty("id").GetInt32();
            recorders.Add(recorder);
            agents.Add(agent);
            await Json(await admin.PutAsJsonAsync("api/v0/task-recorder/", new { id = recorder, department }));
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                // 25 rounds, ten seconds an event, ten minutes a round
                var start = day.ToDateTime(new TimeOnly(9, 0), DateTimeKind.Utc);
                var order = day.DayNumber % 3 == 2 ? [routineIds[0], routineIds[2], routineIds[1]] : routineIds;
                var events = new List<object>();
                for (var round = 0; round < 25; round++)
                {
                    var time = start.AddMinutes(10 * round);
                    foreach (var (app, window, controls) in order.Select(i => routines[i]))
                        foreach (var (type, control) in controls)
                            events.Add(new
                            {
                                eventType = type == "Edit" ? 3 : 0, eventTime = time = time.AddSeconds(10), processName = app, windowTitle = window, controlType = type,
                                controlContent = control, xPath = $"/Window[@Name='{window}']/{type}[@Name='{control}']", additionalInfo = "{}"
                            });
                }
                var record = new
                {
                    startTime = start, endTime = start.AddHours(5), userEvents = events,
                    recordMetadata = new[] { new { eventTime = start, userName = name, machineName = name, guid = Guid.NewGuid().ToString(), osVersion = "Linux", recorderVersion = "1.0", screenWidth = 1920, screenHeight = 1080, recorderId = recorder } }
                };
                Assert.Equal(HttpStatusCode.Accepted, (await agent.PostAsJsonAsync("api/v1/task-recorder-agent/task-record", record)).StatusCode);
            }
        }

        await Json(await admin.PutAsJsonAsync("api/v0/oa/search-settings/processing-start", new { startDate = $"{from:yyyy-MM-dd}" }));
        // the records' events are written in batches of up to ten seconds; the monitors count them
        for (var i = 0; i < 60 && (await Json(await admin.GetAsync("api/v0/oa/monitors"))).GetProperty("kpi").GetProperty("eventsTotal").GetInt32() < 5400; i++)
            await Task.Delay(1000);
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("api/v0/oa/health/run", null)).StatusCode);
        return new Mined(admin, [.. recorders], [.. agents], from, to, await HealthAfterRunAsync(admin));
    }

    /// <summary>The run's health once it is no longer queued or running.</summary>
    static async Task<JsonElement> HealthAfterRunAsync(HttpClient admin)
    {
        var health = default(JsonElement);
        for (var i = 0; i < 600 && (health.ValueKind == JsonValueKind.Undefined || health.GetProperty("status").GetString() is "queued" or "running"); i++)
        {
            await Task.Delay(500);
            if (await admin.GetAsync("api/v0/oa/health") is { StatusCode: HttpStatusCode.OK } response)
                health = await Json(response);
        }
        return health;
    }

    /// <summary>The local id of a department's operation whose occurrences are in the given application.</summary>
    static async Task<int> OperationOfAsync(HttpClient admin, string department, string app)
    {
        foreach (var operation in (await Json(await admin.GetAsync($"api/v0/oa/operations?department={department}"))).GetProperty("items").EnumerateArray())
        {
            var id = operation.GetProperty("localId").GetInt32();
            if ((await Json(await admin.GetAsync($"api/v0/oa/operations/{id}"))).GetProperty("occurrences")[0].GetProperty("app").GetString() == app) return id;
        }
        throw new InvalidOperationException($"no operation of {app} in {department}");
    }

    async Task<Mined?> MinedAsync()
    {
        if (await ServerFixture.Shared is null) return null;
        if (await JobsClickHouseTests.standIn.Value is { } reason)
        {
            output.WriteLine("Skipped: " + reason);
            return null;
        }
        return await mined.Value;
    }

    [Fact]
    public async Task Pipeline_mines_the_recorders_days_into_an_epoch_a_second_run_is_stopped_prompt_and_blacklist_kept()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // the three recorders' six days: the six routines are operations, anna's three in a row a process
        Assert.Equal("completed", m.Health.GetProperty("status").GetString());
        var counts = m.Health.GetProperty("counts");
        Assert.Equal((18, 6, 1, 24, 3, 2), (counts.GetProperty("traces").GetInt32(), counts.GetProperty("operations").GetInt32(), counts.GetProperty("processes").GetInt32(),
            counts.GetProperty("clusters").GetInt32(), counts.GetProperty("employees").GetInt32(), counts.GetProperty("departments").GetInt32()));
        var latest = await Json(await admin.GetAsync("api/v0/oa/latest"));
        Assert.Equal((m.From, m.To), (DateOnly.Parse(latest.GetProperty("periodFrom").GetString()!), DateOnly.Parse(latest.GetProperty("periodTo").GetString()!)));
        Assert.Equal(["Бухгалтерия", "Продажи"], latest.GetProperty("departments").EnumerateArray().Select(d => d.GetString()));
        var epoch = Assert.Single((await Json(await admin.GetAsync("api/v0/oa/epochs"))).EnumerateArray());
        Assert.True(epoch.GetProperty("isCurrent").GetBoolean());
        var firstRun = epoch.GetProperty("runId").GetInt32();

        // the prompt that names clusters, edited; the blacklist (trimmed, repeats dropped) leaves the candidates
        var text = "Назови группы действий в «{system}», кроме {taken}: {clusters}. Ответь JSON {{\"names\": {{}}}}";
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("api/v0/oa/prompts/name_clusters", new { text })).StatusCode);
        var prompt = (await Json(await admin.GetAsync("api/v0/oa/prompts"))).EnumerateArray().Single(p => p.GetProperty("key").GetString() == "name_clusters");
        Assert.Equal((text, true), (prompt.GetProperty("effectiveText").GetString(), prompt.GetProperty("isOverridden").GetBoolean()));
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("api/v0/oa/search-settings/blacklist", new[] { " sbis.exe ", "SBIS.exe", "" })).StatusCode);
        Assert.Equal(["sbis.exe"], (await Json(await admin.GetAsync("api/v0/oa/search-settings/blacklist"))).EnumerateArray().Select(n => n.GetString()));
        var candidates = await Json(await admin.GetAsync("api/v0/oa/search-settings/blacklist/candidates"));
        Assert.Equal(["1cv8.exe", "bank.exe", "crm.exe", "excel.exe", "outlook.exe"], candidates.EnumerateArray().Select(c => c.GetProperty("processName").GetString()));

        // a second run, stopped while it runs, leaves the first epoch current
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("api/v0/oa/health/run", null)).StatusCode);
        for (var i = 0; i < 300 && (await Json(await admin.GetAsync("api/v0/oa/health"))).GetProperty("status").GetString() != "running"; i++)
            await Task.Delay(100);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("api/v0/oa/health/run", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("api/v0/oa/health/stop", null)).StatusCode);
        var health = await HealthAfterRunAsync(admin);
        Assert.Equal(("cancelled", "processing_stopped"), (health.GetProperty("status").GetString(), health.GetProperty("errorCode").GetString()));
        Assert.Equal(firstRun, (await Json(await admin.GetAsync("api/v0/oa/latest"))).GetProperty("runId").GetInt32());
    }

    [Fact]
    public async Task A_prompt_without_its_placeholders_or_of_an_unknown_key_and_the_fixtures_seed_while_off_are_refused()
    {
        if (await signedIn.Value is not var (_, admin)) return;
        var response = await admin.PutAsJsonAsync("api/v0/oa/prompts/name_clusters", new { text = "Назови группы." });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("{clusters}", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync("api/v0/oa/prompts/no_such_prompt", new { text = "x" })).StatusCode);
        // the demo fixtures are off unless TaskMiningFixtureSettings:Enabled is set: the seed answers as if absent
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("api/v0/task-mining-fixtures/seed", null)).StatusCode);
    }

    [Fact]
    public async Task Fixtures_seed_switched_on_in_the_settings_lays_out_its_bundle_as_the_current_epoch()
    {
        if (await signedIn.Value is not var (server, _)) return;
        // a bundle as the engine writes it: a cashier's two days, each with one occurrence of an operation of two clusters
        var dir = Directory.CreateTempSubdirectory("i1-bundle-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "business"));
        double At(int day, int minute) => new DateTimeOffset(2026, 3, day, 9, minute, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        var files = new Dictionary<string, object>
        {
            ["recorders.json"] = new[] { new { recorder_id = 1, employee = "Ирина Кассирова", department = "Касса", position = "Кассир",
                traces = new[] { 2, 3 }.Select(d => new { trace_id = 99 + d, first_epoch = At(d, 0), last_epoch = At(d, 30), date = $"2026-03-0{d}" }) } },
            ["business/clusters.json"] = new[] { new { local_id = 1, size = 2, unique_size = 1, llm_name = "Приём платежа" }, new { local_id = 2, size = 2, unique_size = 1, llm_name = "Печать чека" } },
            ["business/operations.json"] = new[] { new { local_id = 1, support = 2, length = 2, department = "Касса", llm_name = "Оплата на кассе", sequence = new[] { "1", "2" }, trace_ids = new[] { "101", "102" } } },
            ["business/trace_time.json"] = new[] { 2, 3 }.Select(d => new { trace_id = $"{99 + d}", routine_seconds = 60, trace_date = $"2026-03-0{d}", first_epoch = At(d, 0), last_epoch = At(d, 30) }),
            ["business/trace_operations.json"] = new[] { 2, 3 }.Select(d => new { trace_id = $"{99 + d}", operation_local_id = 1, start_epoch = At(d, 10), end_epoch = At(d, 11), duration_s = 60, app = "kassa.exe" }),
        };
        foreach (var name in new[] { "cluster_events", "episode_processes", "episode_occurrences", "process_themes", "theme_occurrences" })
            files[$"business/{name}.json"] = Array.Empty<object>();
        foreach (var (name, content) in files) File.WriteAllText(Path.Combine(dir, name), JsonSerializer.Serialize(content));

        // switched on in the server's settings (its environment here) of a start on databases of its own (the seed makes its epoch the
        // current one), the settings set back once it has read them
        var ch = new DbConnectionStringBuilder { ConnectionString = Environment.GetEnvironmentVariable("TaskMiningSettings__ClickhouseConnection") };
        ch["Database"] += "_fixtures";
        var settings = new Dictionary<string, string?>
        {
            ["TaskMiningFixtureSettings__Enabled"] = "true", ["TaskMiningFixtureSettings__BundleDirectory"] = dir, ["TaskMiningSettings__ClickhouseConnection"] = ch.ConnectionString
        };
        var before = settings.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        foreach (var (setting, value) in settings) Environment.SetEnvironmentVariable(setting, value);
        await server.AgainAsync(async own =>
        {
            foreach (var (setting, value) in before) Environment.SetEnvironmentVariable(setting, value);
            var admin = await own.AdminClientAsync(PMLicenseTypes.Professional);
            // the showcase's reads are task monitoring's, which the admin switches on
            await Json(await admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { ["taskmonitor"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } } }));
            var seeded = await Json(await admin.PostAsync("api/v0/task-mining-fixtures/seed", null));
            Assert.Equal((1, 2, 1, 0, 2), (seeded.GetProperty("recorders").GetInt32(), seeded.GetProperty("traces").GetInt32(), seeded.GetProperty("operations").GetInt32(),
                seeded.GetProperty("processes").GetInt32(), seeded.GetProperty("clusters").GetInt32()));

            // the showcase reads the bundle's epoch: its days, the cashier's department, the operation with its clusters' names and performer
            var latest = await Json(await admin.GetAsync("api/v0/oa/latest"));
            Assert.Equal((seeded.GetProperty("runId").GetInt32(), "2026-03-02", "2026-03-03", 1, 1), (latest.GetProperty("runId").GetInt32(), latest.GetProperty("periodFrom").GetString(),
                latest.GetProperty("periodTo").GetString(), latest.GetProperty("kpi").GetProperty("operationsFound").GetInt32(), latest.GetProperty("kpi").GetProperty("employeesAffected").GetInt32()));
            Assert.Equal(["Касса"], latest.GetProperty("departments").EnumerateArray().Select(d => d.GetString()));
            var operation = await Json(await admin.GetAsync("api/v0/oa/operations/1?department=Касса"));
            Assert.Equal("Оплата на кассе", operation.GetProperty("header").GetProperty("name").GetString());
            Assert.Equal(["Приём платежа", "Печать чека"], operation.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("clusterName").GetString()));
            var performer = Assert.Single(operation.GetProperty("performers").EnumerateArray());
            Assert.Equal(("Ирина Кассирова", 2), (performer.GetProperty("employeeName").GetString(), performer.GetProperty("sessionsCount").GetInt32()));
            Assert.Equal(["kassa.exe", "kassa.exe"], operation.GetProperty("occurrences").EnumerateArray().Select(o => o.GetProperty("app").GetString()));

            // seeded again: the first layout is removed, the new one is the only epoch
            var again = await Json(await admin.PostAsync("api/v0/task-mining-fixtures/seed", null));
            var epoch = Assert.Single((await Json(await admin.GetAsync("api/v0/oa/epochs"))).EnumerateArray());
            Assert.Equal(again.GetProperty("runId").GetInt32(), epoch.GetProperty("runId").GetInt32());
        }, own: true);
        Directory.Delete(dir, true);
        await using var c = new ClickHouseConnection(before["TaskMiningSettings__ClickhouseConnection"]);
        await c.ExecuteStatementAsync($"DROP DATABASE IF EXISTS {ch["Database"]}");
    }

    [Fact]
    public async Task Processes_and_operations_browsed_and_renamed()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // anna's process: her three routines in a row, each round of each day, in either order of the last two
        var process = Assert.Single((await Json(await admin.GetAsync("api/v0/oa/processes?department=Продажи"))).GetProperty("items").EnumerateArray());
        var id = process.GetProperty("localId").GetInt32();
        Assert.Equal((150, 6), (process.GetProperty("support").GetInt32(), process.GetProperty("distinctDays").GetInt32()));
        Assert.Equal(["oa-anna"], process.GetProperty("performerNames").EnumerateArray().Select(n => n.GetString()));
        var composition = await Json(await admin.GetAsync($"api/v0/oa/processes/{id}/composition"));
        Assert.Equal(routines[..3].SelectMany(r => r.controls.Select(c => c.name)).Order(),
            composition.GetProperty("actions").EnumerateArray().Select(a => a.GetProperty("name").GetString()!.Split('«', '»')[1]).Order());

        // the operation of the first routine: its 150 occurrences, the first one's events as anna's recorder sent them
        Assert.Equal(3, (await Json(await admin.GetAsync("api/v0/oa/operations?department=Продажи"))).GetProperty("total").GetInt32());
        var crm = await OperationOfAsync(admin, "Продажи", "crm.exe");
        var details = await Json(await admin.GetAsync($"api/v0/oa/operations/{crm}"));
        Assert.Equal(150, details.GetProperty("header").GetProperty("occurrenceCount").GetInt32());
        var first = details.GetProperty("occurrences").EnumerateArray().MinBy(o => o.GetProperty("startEpoch").GetInt64());
        var events = await Json(await admin.GetAsync($"api/v0/oa/operations/{crm}/occurrences/{first.GetProperty("traceId").GetInt32()}/{first.GetProperty("occurrenceIndex").GetInt32()}/events"));
        Assert.Equal(routines[0].controls.Select(c => c.name), events.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("controlContent").GetString()));
        Assert.Equal(m.From.ToDateTime(new TimeOnly(9, 0, 10), DateTimeKind.Utc), events.GetProperty("events")[0].GetProperty("iso").GetDateTime().ToUniversalTime());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"api/v0/oa/processes/{id}/name", new { name = "Оформление продажи" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"api/v0/oa/operations/{crm}/name", new { name = "Заявка в CRM" })).StatusCode);
        Assert.Equal("Оформление продажи", (await Json(await admin.GetAsync($"api/v0/oa/processes/{id}?department=Продажи"))).GetProperty("header").GetProperty("name").GetString());
        Assert.Contains((await Json(await admin.GetAsync("api/v0/oa/operations?department=Продажи"))).GetProperty("items").EnumerateArray(),
            o => o.GetProperty("localId").GetInt32() == crm && o.GetProperty("name").GetString() == "Заявка в CRM");
    }

    [Fact]
    public async Task An_empty_name_in_a_rename_is_refused()
    {
        if (await signedIn.Value is not var (_, admin)) return;
        var response = await admin.PutAsJsonAsync("api/v0/oa/operations/0/name", new { name = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Название не может быть", await response.Content.ReadAsStringAsync());
    }

    /// <summary>The labels of a map branch's canvas, which the outbox worker writes after the map is made.</summary>
    static async Task<List<string>> CanvasLabelsAsync(HttpClient admin, JsonElement map, int count)
    {
        var labels = new List<string>();
        for (var i = 0; i < 100 && labels.Count < count; i++, await Task.Delay(100))
            if (await admin.GetAsync($"api/v0/query/maps/{map.GetProperty("mapId")}/branches/{map.GetProperty("branchId")}/canvas") is { IsSuccessStatusCode: true } r)
                labels = (await Json(r)).GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("data").GetProperty("label").GetString()!).ToList();
        return labels;
    }

    [Fact]
    public async Task A_mined_process_and_an_operation_exported_to_maps_hold_their_steps()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // the process of anna's three operations: previewed, then made a map whose canvas holds the three tasks
        var process = (await Json(await admin.GetAsync("api/v0/oa/processes?department=Продажи"))).GetProperty("items")[0];
        var preview = await Json(await admin.PostAsJsonAsync($"api/v0/oa/processes/{process.GetProperty("localId")}/map-preview", new { department = "Продажи", edgeThresholdPercent = 0 }));
        var tasks = preview.GetProperty("nodes").EnumerateArray().Where(n => n.GetProperty("type").GetString() == "task").Select(n => n.GetProperty("label").GetString()!).ToList();
        Assert.Equal(3, tasks.Count);
        var map = await Json(await admin.PostAsJsonAsync($"api/v0/oa/processes/{process.GetProperty("localId")}/export-to-map", new { department = "Продажи", name = "Продажа", level = 1, edgeThresholdPercent = 0 }));
        Assert.Superset(tasks.ToHashSet(), (await CanvasLabelsAsync(admin, map, tasks.Count + 2)).ToHashSet());

        // an operation of boris and vera: its four steps in order, on the preview and on the new map's canvas
        var operation = await OperationOfAsync(admin, "Бухгалтерия", "1cv8.exe");
        var steps = routines[3].controls.Select(c => c.name).ToList();
        preview = await Json(await admin.PostAsJsonAsync($"api/v0/oa/operations/{operation}/map-preview", new { department = "Бухгалтерия", edgeThresholdPercent = 0 }));
        Assert.Equal(steps, preview.GetProperty("nodes").EnumerateArray().Where(n => n.GetProperty("type").GetString() == "task").Select(n => n.GetProperty("label").GetString()!.Split('«', '»')[1]));
        map = await Json(await admin.PostAsJsonAsync($"api/v0/oa/operations/{operation}/export-to-map", new { department = "Бухгалтерия", name = "Платёжка", level = 1, edgeThresholdPercent = 0 }));
        var labels = await CanvasLabelsAsync(admin, map, steps.Count + 2);
        Assert.All(steps, step => Assert.Contains(labels, l => l.Contains($"«{step}»")));
    }

    [Fact]
    public async Task Clusters_renamed_employees_day_monitors_and_analytics_count_the_mined_work()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // a cluster a control of the six routines: 24, each of its 150 or 300 clicks or typings
        var kpi = await Json(await admin.GetAsync("api/v0/oa/clusters/kpi"));
        Assert.Equal((24, 5400, 24), (kpi.GetProperty("totalClusters").GetInt32(), kpi.GetProperty("totalEvents").GetInt32(), kpi.GetProperty("totalUniqueTexts").GetInt32()));
        var cluster = (await Json(await admin.GetAsync("api/v0/oa/clusters?take=50&search=Отправить отчёт"))).GetProperty("items")[0];
        Assert.Equal(300, cluster.GetProperty("size").GetInt32());
        var id = cluster.GetProperty("localId").GetInt32();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"api/v0/oa/clusters/{id}/name", new { name = "Отправка отчёта в ФНС" })).StatusCode);
        Assert.Contains((await Json(await admin.GetAsync("api/v0/oa/clusters?take=50"))).GetProperty("items").EnumerateArray(),
            c => c.GetProperty("localId").GetInt32() == id && c.GetProperty("name").GetString() == "Отправка отчёта в ФНС");
        Assert.Equal(JsonValueKind.Array, (await Json(await admin.GetAsync("api/v0/oa/themes"))).ValueKind);

        // anna's last day: 25 rounds of her three operations, each round one occurrence of her process
        var day = await Json(await admin.GetAsync($"api/v0/oa/employees/{m.Recorders[0]}/day/{m.To:yyyy-MM-dd}"));
        var ops = day.GetProperty("operations").EnumerateArray().ToList();
        Assert.Equal(75, ops.Count);
        Assert.Equal((m.To.ToDateTime(new TimeOnly(9, 0, 10), DateTimeKind.Utc), "crm.exe"), (ops[0].GetProperty("startIso").GetDateTime().ToUniversalTime(), ops[0].GetProperty("app").GetString()));
        Assert.Equal(25, day.GetProperty("processes").GetArrayLength());

        var monitors = await Json(await admin.GetAsync("api/v0/oa/monitors"));
        // the KPI counts every recorder's events: the 5400 of this test's recorders and any that other classes' recorders sent
        Assert.InRange(monitors.GetProperty("kpi").GetProperty("eventsTotal").GetInt32(), 5400, 5500);
        var ours = monitors.GetProperty("monitors").EnumerateArray().Where(r => m.Recorders.Contains(r.GetProperty("recorderId").GetInt32())).ToList();
        Assert.Equal(["Продажи", "Бухгалтерия", "Бухгалтерия"], ours.Select(r => r.GetProperty("department").GetString()));
        Assert.Equal([1, 0, 0], ours.Select(r => r.GetProperty("processesCount").GetInt32()));
        Assert.All(ours, r => Assert.Equal(3, r.GetProperty("operationsCount").GetInt32()));

        var summary = await Json(await admin.GetAsync($"api/v0/oa/analytics/summary?from={m.From:yyyy-MM-dd}&to={m.To:yyyy-MM-dd}"));
        var header = summary.GetProperty("header").GetProperty("kpi");
        Assert.Equal((6, 1, 3, 6), (header.GetProperty("operationsCount").GetInt32(), header.GetProperty("processesCount").GetInt32(),
            header.GetProperty("employeesCount").GetInt32(), summary.GetProperty("workingDays").GetInt32()));
        Assert.All(summary.GetProperty("operations").GetProperty("countByUser").EnumerateArray(), u => Assert.Equal(450, u.GetProperty("count").GetInt32()));
        Assert.Equal(["oa-anna"], summary.GetProperty("processes").GetProperty("countByUser").EnumerateArray().Select(u => u.GetProperty("employeeName").GetString()));
    }

    [Fact]
    public async Task Automation_candidate_of_an_operation_recorded_an_event_hidden_and_exported_to_DAS()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // boris's and vera's payment order: a candidate, its series drafted by the model and made, boris records it once
        var operation = await OperationOfAsync(admin, "Бухгалтерия", "1cv8.exe");
        var id = (await Json(await admin.PostAsJsonAsync("api/v0/automation-candidates", new { sourceKind = 1, localId = operation, department = "Бухгалтерия" })))
            .GetProperty("candidateId").GetGuid();
        var candidate = await Json(await admin.GetAsync($"api/v0/automation-candidates/{id}"));
        var steps = routines[3].controls.Select(c => c.name).ToList();
        Assert.Equal(steps, candidate.GetProperty("snapshot").GetProperty("flow").EnumerateArray().Select(f => f.GetString()!.Split('«', '»')[1]));
        var draft = await Json(await admin.PostAsync($"api/v0/automation-candidates/{id}/series-draft", null));
        // the stand-in answers with the card it is given: the operation's steps
        Assert.Contains("Провести платёжку", draft.GetProperty("description").GetString());
        var seriesId = await Json(await admin.PostAsJsonAsync($"api/v0/tr/add-task-record-series?candidateId={id}",
            new { title = draft.GetProperty("title").GetString(), description = draft.GetProperty("description").GetString(), autorMail = "admin@welvelia.test", seriesCount = 1, recorderIds = new[] { m.Recorders[1] } }));
        var start = DateTime.UtcNow.AddMinutes(-5);
        var record = new
        {
            taskRecordSeriesId = seriesId.GetInt32(), startTime = start, endTime = start.AddMinutes(1),
            userEvents = routines[3].controls.Select((c, i) => new { eventType = c.type == "Edit" ? 3 : 0, eventTime = start.AddSeconds(10 * i), processName = routines[3].app,
                windowTitle = routines[3].window, controlType = c.type, controlContent = c.name, xPath = $"/Window/{c.type}[@Name='{c.name}']", x = 100, y = 40 * i, additionalInfo = "{}" }),
            recordMetadata = new[] { new { eventTime = start, userName = "oa-boris", machineName = "oa-boris", guid = Guid.NewGuid().ToString(), osVersion = "Linux", recorderVersion = "1.0", screenWidth = 1920, screenHeight = 1080, recorderId = m.Recorders[1] } }
        };
        Assert.Equal(HttpStatusCode.Accepted, (await m.Agents[1].PostAsJsonAsync("api/v1/task-recorder-agent/task-record", record)).StatusCode);
        var records = default(JsonElement);
        for (var i = 0; i < 40 && (records.ValueKind != JsonValueKind.Array || records.GetArrayLength() == 0); i++, await Task.Delay(1000))
            records = await Json(await admin.GetAsync($"api/v0/automation-candidates/{id}/records"));
        var recorded = Assert.Single(records.EnumerateArray());
        Assert.Equal(("oa-boris", 4), (recorded.GetProperty("recorderName").GetString(), recorded.GetProperty("eventsCount").GetInt32()));
        var recordId = recorded.GetProperty("recordId").GetInt32();

        // the third step hidden: the DAS document's detailed steps are the other three
        var events = (await Json(await admin.GetAsync($"api/v0/automation-candidates/{id}/records/{recordId}/events"))).EnumerateArray().ToList();
        Assert.Equal(steps, events.Select(e => e.GetProperty("controlContent").GetString()));
        await Json(await admin.PutAsJsonAsync($"api/v0/automation-candidates/{id}/records/{recordId}/hidden-events", new { eventIds = new[] { events[2].GetProperty("eventId").GetInt32() } }));
        Assert.Equal([false, false, true, false], (await Json(await admin.GetAsync($"api/v0/automation-candidates/{id}/records/{recordId}/events"))).EnumerateArray().Select(e => e.GetProperty("isHidden").GetBoolean()));
        var das = await admin.PostAsJsonAsync($"api/v0/automation-candidates/{id}/export-das", new { recordId, useAiFilling = false, breakPages = false, numbersInPages = false, imageData = "" });
        Assert.True(das.IsSuccessStatusCode, await das.Content.ReadAsStringAsync());
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(await das.Content.ReadAsByteArrayAsync()), false);
        var text = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Ввод в поле «Сумма платежа» (1cv8.exe)", text); // the operation's steps
        foreach (var (type, step) in routines[3].controls)
            Assert.Equal(step != "Сумма платежа", text.Contains($"{type} «{step}» — {routines[3].window} (1cv8.exe)")); // the record's visible events
    }

    [Fact]
    public async Task Optimization_hypotheses_generated_and_one_rejected_a_task_mining_hypothesis_kept()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        // the stand-in answers with the form the instructions give: one automation hypothesis on the first operation it is sent
        var before = (await Json(await admin.GetAsync("api/v0/oa/optimization-hypotheses"))).GetProperty("items").EnumerateArray().Select(h => h.GetProperty("id").GetGuid()).ToList();
        var generated = await Json(await admin.PostAsJsonAsync("api/v0/oa/optimization-hypotheses/generate", new { department = (string?)null }));
        var hypothesis = Assert.Single(generated.GetProperty("items").EnumerateArray(), h => !before.Contains(h.GetProperty("id").GetGuid()));
        Assert.Equal(("automation", "new"), (hypothesis.GetProperty("kind").GetString(), hypothesis.GetProperty("status").GetString()));
        var operation = Assert.Single(hypothesis.GetProperty("operations").EnumerateArray());
        var steps = operation.GetProperty("steps").EnumerateArray().Select(step => step.GetString()!.Split('«', '»')[1]).ToList();
        Assert.Contains(routines, r => r.controls.Select(c => c.name).SequenceEqual(steps));
        var id = hypothesis.GetProperty("id").GetGuid();
        await Json(await admin.PatchAsJsonAsync($"api/v0/oa/optimization-hypotheses/{id}", new { status = "rejected", rejectionReason = "Платёжки проводит банк-клиент" }));
        var kept = Assert.Single((await Json(await admin.GetAsync("api/v0/oa/optimization-hypotheses"))).GetProperty("items").EnumerateArray(), h => h.GetProperty("id").GetGuid() == id);
        Assert.Equal(("rejected", "Платёжки проводит банк-клиент"), (kept.GetProperty("status").GetString(), kept.GetProperty("rejectionReason").GetString()));

        // a task-mining project's hypothesis, written by hand and read back
        var project = (await Json(await admin.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "I5 платёжки" }))).GetGuid();
        var created = await Json(await admin.PostAsJsonAsync("api/v0/task-mining-hypotheses/create-hypothesis",
            new { title = "Предзаполнять получателя", justification = "Получатель вводится вручную", recommendation = "Шаблон платёжки", projectId = project }));
        var read = await Json(await admin.GetAsync($"api/v0/task-mining-hypotheses/get-hypothesis/{created.GetProperty("id").GetGuid()}"));
        Assert.Equal(("Предзаполнять получателя", "Шаблон платёжки"), (read.GetProperty("title").GetString(), read.GetProperty("recommendation").GetString()));
    }

    [Fact]
    public async Task A_rejection_without_a_reason_and_hypotheses_of_a_project_without_processes_are_refused()
    {
        if (await MinedAsync() is not { } m) return;
        var admin = m.Admin;
        var hypotheses = await Json(await admin.GetAsync("api/v0/oa/optimization-hypotheses"));
        if (hypotheses.GetProperty("items").GetArrayLength() == 0)
            hypotheses = await Json(await admin.PostAsJsonAsync("api/v0/oa/optimization-hypotheses/generate", new { department = (string?)null }));
        var response = await admin.PatchAsJsonAsync($"api/v0/oa/optimization-hypotheses/{hypotheses.GetProperty("items")[0].GetProperty("id")}", new { status = "rejected" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Укажите причину отклонения", await response.Content.ReadAsStringAsync());
        var project = (await Json(await admin.PostAsJsonAsync("api/v0/task-recorder-projects/", new { name = "I5 пустой" }))).GetGuid();
        response = await admin.PostAsJsonAsync("api/v0/task-mining-hypotheses/generate-hypotheses", new { projectId = project });
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Processes in project not found", await response.Content.ReadAsStringAsync());
    }
}
