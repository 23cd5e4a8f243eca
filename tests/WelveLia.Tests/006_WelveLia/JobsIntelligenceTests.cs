using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ClickHouse.Client.ADO;
using ClickHouse.Client.Utility;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>Process-intelligence jobs through the started server, on an event log that the tests write.</summary>
[Collection("Server")]
public class JobsIntelligenceTests
{
    /// <summary>
    /// Six orders (or more, as asked) over five activities: of each six, four run straight through, two loop Check → Fix → Check. The second log
    /// (for the comparisons) is a month later, and its orders are signed where the first one's are approved.
    /// </summary>
    static string Log(bool second = false, int cases = 6)
    {
        var csv = new StringBuilder("case,activity,timestamp,resource\n");
        var t0 = new DateTime(2026, second ? 4 : 3, 2, 9, 0, 0);
        var approve = second ? "Sign" : "Approve";
        for (var c = 1; c <= cases; c++)
        {
            string[] steps = c % 6 is not (5 or 0) ? ["Register", "Check", approve, "Ship"] : ["Register", "Check", "Fix", "Check", approve, "Ship"];
            for (var i = 0; i < steps.Length; i++)
                csv.Append($"{(second ? "P" : "O")}{c},{steps[i]},{t0.AddDays(c).AddHours(i * (c + 1)):yyyy-MM-dd HH:mm:ss},{(i % 2 == 0 ? "anna" : "boris")}\n");
        }
        return csv.ToString();
    }

    const string Mapping = """{"caseIdColumn":"case","activityColumn":"activity","timestampColumn":"timestamp","resourceColumn":"resource"}""";

    static readonly Lazy<Task<string>> llm = new(async () =>
    {
        var app = LlmEndpoint.Create(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/v1";
    });

    internal static readonly Lazy<Task<(ServerFixture server, HttpClient client)?>> pm = new(SetUpAsync);

    static async Task<(ServerFixture server, HttpClient client)?> SetUpAsync()
    {
        // the OCEL event store: the ClickHouse stand-in, started as the ClickHouse tests start it, before the server (its start makes the database)
        if (await JobsClickHouseTests.standIn.Value is { } why) { Console.WriteLine($"Process-intelligence tests skipped: {why}"); return null; }
        if (await ServerFixture.Shared is not { } server) return null;
        var url = await llm.Value;
        if (Environment.GetEnvironmentVariable("Features__ProcessMiningModule") is null)
        {
            Environment.SetEnvironmentVariable("Features__ProcessMiningModule", "true");
            ((IConfigurationRoot)server.Services.GetRequiredService<IConfiguration>()).Reload();
        }
        // behind the licence check: process-mining licence rows for the processes these tests make, as uploaded licences leave them
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            for (var i = 0; i < 40; i++)
                db.ProcessMiningLicenses.Add(new ProcessMiningLicense { LicenseUID = Guid.NewGuid().ToString(), LicenseStatus = LicenseStatus.Active, StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(1) });
            await db.SaveChangesAsync();
        }
        await Task.Delay(1000); // after another class's sign-in, a second apart
        var client = await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        object Group() => new { settings = new Dictionary<string, object>
        {
            ["Provider"] = new { value = "openai" }, ["Endpoint"] = new { value = url }, ["ModelID"] = new { value = "stand-in" },
            ["ApiKey"] = new { type = "password", value = "stand-in-key" }
        } };
        var saved = await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["chatAi"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" }, ["Completion"] = Group(), ["Embedding"] = Group() } },
            ["processmining"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        return (server, client);
    }

    static MultipartFormDataContent Form(string csv, params (string name, string value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(csv)) { Headers = { ContentType = new("text/csv") } }, "file", "orders.csv");
        return form;
    }

    /// <summary>A business process made with the log (with-log): the process and its ingestion job.</summary>
    static async Task<(Guid process, Guid job)> ProcessWithLogAsync(HttpClient client, string name, string csv)
    {
        var created = await Json(await client.PostAsync("api/v1/business-processes/with-log", Form(csv,
            ("name", name), ("defaultWindowDays", "365"), ("mapVersionPolicy", "WindowEnd"), ("mappingJson", Mapping))));
        Assert.Equal("orders.csv", created.GetProperty("job").GetProperty("fileName").GetString());
        return (created.GetProperty("businessProcess").GetProperty("id").GetGuid(), created.GetProperty("job").GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Processes_made_with_a_log_and_empty_are_listed_and_one_deleted_with_its_events()
    {
        if (await pm.Value is not var (_, client)) return;
        var (withLog, job) = await ProcessWithLogAsync(client, "Заказы J1", Log());
        var empty = await EmptyProcessAsync(client, "Пустой J1");
        var listed = (await Json(await client.GetAsync("api/v1/business-processes"))).EnumerateArray().ToDictionary(p => p.GetProperty("id").GetGuid(), p => p.GetProperty("name").GetString());
        Assert.Equal("Заказы J1", listed[withLog]);
        Assert.Equal("Пустой J1", listed[empty]);
        Assert.Equal("Пустой J1", (await Json(await client.GetAsync($"api/v1/business-processes/{empty}"))).GetProperty("name").GetString());

        var ingested = await JobEndAsync(client, job);
        Assert.Equal(28L, ingested.GetProperty("eventsWritten").GetInt64());
        Assert.Equal(28UL, await StoredEventsAsync(withLog));
        await DiscoveryEndAsync(client, ingested.GetProperty("discoveryContextId").GetGuid());
        await Json(await client.DeleteAsync($"api/v1/business-processes/{withLog}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v1/business-processes/{withLog}")).StatusCode);
        Assert.DoesNotContain(withLog, (await Json(await client.GetAsync("api/v1/business-processes"))).EnumerateArray().Select(p => p.GetProperty("id").GetGuid()));
        Assert.Equal(0UL, await StoredEventsAsync(withLog));
    }

    [Fact]
    public async Task An_unknown_demo_log_and_scenario_are_refused()
    {
        if (await pm.Value is not var (_, client)) return;
        var response = await client.PostAsJsonAsync("api/v1/business-processes/from-demo", new { demoKey = "no-such-demo" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("no-such-demo", await response.Content.ReadAsStringAsync());
        var scenario = await client.PostAsJsonAsync("api/v1/business-processes/from-scenario", new { scenarioKey = "no-such-scenario" });
        Assert.Equal(HttpStatusCode.BadRequest, scenario.StatusCode);
        Assert.Contains("no-such-scenario", await scenario.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_process_from_a_demo_log_holds_the_catalogs_cases_and_events()
    {
        if (await pm.Value is not var (_, client)) return;
        var demo = (await Json(await client.GetAsync("api/v0/ingestion/demo-catalog"))).EnumerateArray().Single(d => d.GetProperty("key").GetString() == "manufacturing");
        var created = await Json(await client.PostAsJsonAsync("api/v1/business-processes/from-demo", new { demoKey = "manufacturing", name = "Демо J1" }));
        var process = created.GetProperty("businessProcess").GetProperty("id").GetGuid();
        var ingested = await JobEndAsync(client, created.GetProperty("job").GetProperty("id").GetGuid());
        Assert.Equal("Done", ingested.GetProperty("stage").GetString());
        await DiscoveryEndAsync(client, ingested.GetProperty("discoveryContextId").GetGuid());
        var stored = Assert.Single(await StoreRowsAsync(process,
            "SELECT uniqExact(object_id), count() FROM ocel_event_objects WHERE business_process_id = {bp:UUID} AND object_type = 'Case'"));
        Assert.Equal((demo.GetProperty("cases").GetInt32(), demo.GetProperty("events").GetInt32()), (Convert.ToInt32(stored[0]), Convert.ToInt32(stored[1])));
        Assert.Equal((ulong)demo.GetProperty("events").GetInt32(), await StoredEventsAsync(process));
    }

    [Fact]
    public async Task A_process_from_the_order_to_cash_scenario_holds_each_journals_events_and_object_types()
    {
        if (await pm.Value is not var (_, client)) return;
        var created = await Json(await client.PostAsJsonAsync("api/v1/business-processes/from-scenario", new { scenarioKey = "o2c-order-management", name = "Сценарий J1" }));
        Assert.Equal(56 + 58 + 29, created.GetProperty("eventsCount").GetInt64());
        await DiscoveryEndAsync(client, created.GetProperty("discoveryContextId").GetGuid());
        var journals = await StoreRowsAsync(created.GetProperty("businessProcess").GetProperty("id").GetGuid(), """
            SELECT e.source_system, uniqExact(e.event_id), arrayStringConcat(arraySort(groupUniqArray(o.object_type)), ',')
            FROM ocel_events AS e INNER JOIN ocel_event_objects AS o ON o.business_process_id = e.business_process_id AND o.event_id = e.event_id
            WHERE e.business_process_id = {bp:UUID} GROUP BY e.source_system ORDER BY e.source_system
            """);
        // the scenario's Employee type (employee_id) is not among them: the discovery run rebuilds the type "Employee" as the employee
        // overlay (from confirmed identity bindings, none here), which first deletes every Employee link of the process
        Assert.Equal([("CRM", 29, "Case,Customer,Item,Order,Product"), ("ERP", 56, "Case,Customer,Order,Package"), ("WMS", 58, "Case,Item,Order,Package,Product")],
            journals.Select(r => ((string)r[0], Convert.ToInt32(r[1]), (string)r[2])));
    }

    /// <summary>The process's events in the OCEL store (the run's ClickHouse database, read by the test).</summary>
    static async Task<ulong> StoredEventsAsync(Guid process)
    {
        await using var c = new ClickHouseConnection(Environment.GetEnvironmentVariable("TaskMiningSettings__ClickhouseConnection"));
        await using var command = c.CreateCommand();
        command.CommandText = "SELECT count() FROM ocel_events WHERE business_process_id = {bp:UUID}";
        command.AddParameter("bp", process);
        return (ulong)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>The rows of a query on the OCEL store, with the process as {bp:UUID}.</summary>
    static async Task<List<object[]>> StoreRowsAsync(Guid process, string sql)
    {
        await using var c = new ClickHouseConnection(Environment.GetEnvironmentVariable("TaskMiningSettings__ClickhouseConnection"));
        await using var command = c.CreateCommand();
        command.CommandText = sql;
        command.AddParameter("bp", process);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<object[]>();
        while (await reader.ReadAsync())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The ingestion job followed to its end.</summary>
    static async Task<JsonElement> JobEndAsync(HttpClient client, Guid job)
    {
        for (var i = 0; ; i++)
        {
            var read = await Json(await client.GetAsync($"api/v0/ingestion/jobs/{job}"));
            if (read.GetProperty("stage").GetString() == "Done" || read.GetProperty("status").GetString() is "Failed" or "Cancelled" || i == 120)
                return read;
            await Task.Delay(500);
        }
    }

    /// <summary>The discovery run followed to its end.</summary>
    static async Task<JsonElement> DiscoveryEndAsync(HttpClient client, Guid context)
    {
        for (var i = 0; ; i++)
        {
            var read = await Json(await client.GetAsync($"api/v0/discovery/status/{context}"));
            if (read.GetProperty("status").GetString() is not ("Pending" or "Running") || i == 120)
                return read;
            await Task.Delay(500);
        }
    }

    static async Task<Guid> EmptyProcessAsync(HttpClient client, string name) =>
        (await Json(await client.PostAsJsonAsync("api/v1/business-processes", new { name, defaultWindowDays = 30, mapVersionPolicy = "WindowEnd" }))).GetProperty("id").GetGuid();

    static object Rule(string trigger = "OnRun") => new
    {
        name = "Рост длительности", trigger, baselineMode = "Rolling", notify = "None", severity = "Warning", cooldownHours = 24,
        conditionsJson = """[{"field":"removedActivities","operator":">","value":0}]"""
    };

    [Fact]
    public async Task A_monitoring_rule_is_created_paused_resumed_and_its_alert_acknowledged()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Мониторинг J14");
        var rule = (await Json(await client.PostAsJsonAsync($"api/v0/monitoring/rules?businessProcessId={process}", Rule()))).GetProperty("id").GetGuid();
        string Status(JsonElement rules) => rules.EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == rule).GetProperty("status").GetString()!;
        await Json(await client.PostAsync($"api/v0/monitoring/rules/{rule}/pause", null));
        Assert.Equal("Paused", Status(await Json(await client.GetAsync($"api/v0/monitoring/rules?businessProcessId={process}"))));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"api/v0/monitoring/rules/{rule}/pause", null)).StatusCode);
        await Json(await client.PostAsync($"api/v0/monitoring/rules/{rule}/resume", null));
        Assert.Equal("Active", Status(await Json(await client.GetAsync($"api/v0/monitoring/rules?businessProcessId={process}"))));
        Assert.Equal(0, (await Json(await client.GetAsync($"api/v0/monitoring/alerts?ruleId={rule}"))).GetArrayLength());

        // the first log's run is the baseline, the second's (no Approve) removes an activity: the rule raises its alert
        foreach (var csv in new[] { Log(), Log(second: true) })
        {
            var job = await Json(await client.PostAsync("api/v0/ingestion/upload", Form(csv,
                ("businessProcessId", process.ToString()), ("sourceSystemTag", "orders.csv"), ("processName", "Заказы"), ("mappingJson", Mapping), ("mode", "append"))));
            await DiscoveryEndAsync(client, (await JobEndAsync(client, job.GetProperty("id").GetGuid())).GetProperty("discoveryContextId").GetGuid());
        }
        var alert = Assert.Single((await Json(await client.GetAsync($"api/v0/monitoring/alerts?ruleId={rule}"))).EnumerateArray());
        Assert.Equal(("Рост длительности", false), (alert.GetProperty("title").GetString(), alert.GetProperty("acknowledged").GetBoolean()));
        Assert.StartsWith("removedActivities > 0", alert.GetProperty("body").GetString());
        await Json(await client.PostAsync($"api/v0/monitoring/alerts/{alert.GetProperty("id").GetGuid()}/acknowledge", null));
        Assert.True((await Json(await client.GetAsync($"api/v0/monitoring/alerts/{alert.GetProperty("id").GetGuid()}"))).GetProperty("acknowledged").GetBoolean());
    }

    [Fact]
    public async Task A_scheduled_rule_without_an_interval_is_refused()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Мониторинг J14 ошибка");
        var response = await client.PostAsJsonAsync($"api/v0/monitoring/rules?businessProcessId={process}", Rule("Scheduled"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("scheduleInterval", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, (await Json(await client.GetAsync($"api/v0/monitoring/rules?businessProcessId={process}"))).GetArrayLength());
    }

    [Fact]
    public async Task Kpi_targets_observability_and_reference_period_are_set_and_read()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Показатели J12");
        await Json(await client.PutAsJsonAsync($"api/v1/business-processes/{process}/kpi-targets", new { targets = new[] { new { kind = "case-duration", name = "Срок заказа", targetValue = 48.0 } } }));
        var target = (await Json(await client.GetAsync($"api/v1/business-processes/{process}/kpi-targets")))[0];
        Assert.Equal(("Срок заказа", 48.0), (target.GetProperty("name").GetString(), target.GetProperty("targetValue").GetDouble()));

        var observed = await Json(await client.PutAsJsonAsync($"api/v1/business-processes/{process}/observability", new { mode = "Continuous", reason = "пилот" }));
        Assert.Equal("Continuous", observed.GetProperty("observability").GetString());
        var period = await Json(await client.PutAsJsonAsync($"api/v1/business-processes/{process}/reference-period", new { name = "Март", fromUtc = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), toUtc = new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc) }));
        Assert.Equal("Март", period.GetProperty("referencePeriodName").GetString());
        var read = await Json(await client.GetAsync($"api/v1/business-processes/{process}"));
        Assert.Equal(("Continuous", "Март"), (read.GetProperty("observability").GetString(), read.GetProperty("referencePeriodName").GetString()));

        var overview = await Json(await client.GetAsync($"api/v1/business-processes/{process}/overview"));
        Assert.Equal(("Показатели J12", "Continuous"), (overview.GetProperty("name").GetString(), overview.GetProperty("observability").GetString()));
        Assert.Contains("«Показатели J12»", (await Json(await client.GetAsync($"api/v1/business-processes/{process}/narrative"))).GetProperty("narrative").GetString());
        Assert.Equal(30, (await Json(await client.GetAsync($"api/v1/business-processes/{process}/analysis-scope"))).GetProperty("windowDays").GetInt32());
    }

    [Fact]
    public async Task A_kpi_target_of_an_unknown_kind_is_refused_and_keeps_the_set()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Показатели J12 ошибка");
        var response = await client.PutAsJsonAsync($"api/v1/business-processes/{process}/kpi-targets", new { targets = new[] { new { kind = "speed", name = "?", targetValue = 1.0 } } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("speed", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, (await Json(await client.GetAsync($"api/v1/business-processes/{process}/kpi-targets"))).GetArrayLength());
    }

    [Fact]
    public async Task A_log_is_previewed_its_columns_mapped_through_the_model_and_uploaded()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Загрузка J2");
        var preview = await Json(await client.PostAsync("api/v0/ingestion/preview", Form(Log())));
        var columns = preview.GetProperty("columns").EnumerateArray().Select(c => c.GetString()!).ToList();
        Assert.Equal(["case", "activity", "timestamp", "resource"], columns);
        Assert.Equal("O1", preview.GetProperty("previewRows")[0].GetProperty("case").GetString());
        Assert.Equal("timestamp", preview.GetProperty("suggestedMapping").GetProperty("timestampColumn").GetString());

        // the stand-in answers with the text it is given: the one column that holds a mapping is the model's answer
        var advice = await Json(await client.PostAsJsonAsync("api/v0/ingestion/suggest-mapping", new { columns = columns.Append(Mapping).ToList() }));
        Assert.Equal(("case", "activity", "timestamp", "resource"), (advice.GetProperty("caseIdColumn").GetString(), advice.GetProperty("activityColumn").GetString(),
            advice.GetProperty("timestampColumn").GetString(), advice.GetProperty("resourceColumn").GetString()));

        var job = await Json(await client.PostAsync("api/v0/ingestion/upload", Form(Log(),
            ("businessProcessId", process.ToString()), ("sourceSystemTag", "erp"), ("processName", "Заказы"), ("mappingJson", Mapping), ("mode", "append"))));
        var read = await JobEndAsync(client, job.GetProperty("id").GetGuid());
        Assert.Equal((process, "orders.csv"), (read.GetProperty("businessProcessId").GetGuid(), read.GetProperty("fileName").GetString()));
        Assert.Equal(("Done", 28L), (read.GetProperty("stage").GetString(), read.GetProperty("eventsWritten").GetInt64()));
        Assert.Equal(28UL, await StoredEventsAsync(process));
    }

    [Fact]
    public async Task A_log_without_a_timestamp_column_is_previewed_with_the_missing_role()
    {
        if (await pm.Value is not var (_, client)) return;
        var csv = string.Join("\n", Log().Split('\n').Select(l => string.Join(',', l.Split(',').Where((_, i) => i != 2))));
        var preview = await Json(await client.PostAsync("api/v0/ingestion/preview", Form(csv)));
        Assert.Equal(JsonValueKind.Null, preview.GetProperty("suggestedMapping").ValueKind);
        Assert.StartsWith("Не удалось определить обязательные колонки: timestamp.", preview.GetProperty("mappingError").GetString());
    }

    [Fact]
    public async Task Event_types_and_object_types_are_added_and_read()
    {
        if (await pm.Value is not var (_, client)) return;
        var process = await EmptyProcessAsync(client, "Модель J3");
        await Json(await client.PostAsJsonAsync($"api/v1/business-processes/{process}/event-types", new { eventType = "Register", isCaseInitiator = true, attributeFiltersJson = "[]" }));
        await Json(await client.PostAsJsonAsync($"api/v1/business-processes/{process}/event-types", new { eventType = "Check", isCaseInitiator = false, attributeFiltersJson = "[]" }));
        var types = (await Json(await client.GetAsync($"api/v1/business-processes/{process}/event-types"))).EnumerateArray()
            .ToDictionary(t => t.GetProperty("eventType").GetString()!, t => t.GetProperty("isCaseInitiator").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["Register"] = true, ["Check"] = false }, types);

        await Json(await client.PostAsJsonAsync($"api/v1/business-processes/{process}/object-types", new { typeName = "Order", sourceSystem = "erp", idAttribute = "case", isCaseIdentifier = true, isInScope = true, attributeFiltersJson = "[]" }));
        var order = (await Json(await client.GetAsync($"api/v1/business-processes/{process}/object-types")))[0];
        Assert.Equal(("Order", "erp", true), (order.GetProperty("typeName").GetString(), order.GetProperty("sourceSystem").GetString(), order.GetProperty("isCaseIdentifier").GetBoolean()));
        var second = await client.PostAsJsonAsync($"api/v1/business-processes/{process}/object-types", new { typeName = "Invoice", sourceSystem = "erp", idAttribute = "invoice", isCaseIdentifier = true, isInScope = true, attributeFiltersJson = "[]" });
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        Assert.Contains("IsCaseIdentifier", await second.Content.ReadAsStringAsync());
    }

    /// <summary>A process made with the log, its job and its first discovery run followed to their ends.</summary>
    internal static async Task<(Guid process, Guid job, Guid context)> IngestedAsync(HttpClient client, string name, string csv)
    {
        var (process, job) = await ProcessWithLogAsync(client, name, csv);
        var ingested = await JobEndAsync(client, job);
        Assert.Equal("Done", ingested.GetProperty("stage").GetString());
        var context = ingested.GetProperty("discoveryContextId").GetGuid();
        Assert.Equal("Completed", (await DiscoveryEndAsync(client, context)).GetProperty("status").GetString());
        return (process, job, context);
    }

    [Fact]
    public async Task The_ocel_is_rebuilt_and_its_events_browsed()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, job, _) = await IngestedAsync(client, "Журнал J3", Log());
        var rebuilt = await Json(await client.PostAsync($"api/v1/business-processes/{process}/rebuild-ocel", null));
        Assert.Equal((1, 28, 28), (rebuilt.GetProperty("jobsRebuilt").GetInt32(), rebuilt.GetProperty("events").GetInt32(), rebuilt.GetProperty("eventObjects").GetInt32()));

        var page = await Json(await client.GetAsync($"api/v1/business-processes/{process}/events?limit=5&desc=false"));
        Assert.Equal((28L, true), (page.GetProperty("total").GetInt64(), page.GetProperty("hasMore").GetBoolean()));
        var first = page.GetProperty("rows")[0];
        Assert.Equal(("Register", job), (first.GetProperty("activity").GetString(), first.GetProperty("ingestionJobId").GetGuid()));
        var fixes = await Json(await client.GetAsync($"api/v1/business-processes/{process}/events?search=Fix"));
        Assert.Equal(["Fix", "Fix"], fixes.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("activity").GetString()));
    }

    [Fact]
    public async Task Discovery_runs_are_started_read_to_their_end_rerun_and_cancelled()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, job, _) = await IngestedAsync(client, "Открытие J4", Log());
        var started = await Json(await client.PostAsJsonAsync("api/v0/discovery/start", new { businessProcessId = process }));
        var context = started.GetProperty("contextId").GetGuid();
        Assert.Equal("Completed", (await DiscoveryEndAsync(client, context)).GetProperty("status").GetString());
        var results = await Json(await client.GetAsync($"api/v0/discovery/results/{context}"));
        Assert.Equal(["Approve", "Check", "Fix", "Register", "Ship"], results.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("name").GetString()!).Where(n => char.IsLetter(n[0])).Order());
        Assert.Equal([4, 2], results.GetProperty("variants").EnumerateArray().Select(v => v.GetProperty("caseCount").GetInt32()));

        var rerun = await Json(await client.PostAsync($"api/v0/discovery/rerun-from-ingestion?ingestionJobId={job}", null));
        Assert.Equal("Completed", (await DiscoveryEndAsync(client, rerun.GetProperty("contextId").GetGuid())).GetProperty("status").GetString());

        var second = (await Json(await client.PostAsJsonAsync($"api/v1/business-processes/{process}/runs", new { }))).GetProperty("discoveryContextId").GetGuid();
        await Json(await client.PostAsync($"api/v0/discovery/cancel/{second}", null));
        Assert.Equal("Cancelled", (await Json(await client.GetAsync($"api/v0/discovery/status/{second}"))).GetProperty("status").GetString());
        Assert.Equal(4, (await Json(await client.GetAsync($"api/v1/business-processes/{process}/runs"))).GetArrayLength());
    }

    static string Url(string action, Guid context, string query = "") => $"api/v0/intelligence/{action}?contextId={context}{query}";

    [Fact]
    public async Task Dfg_variants_cycles_cases_completeness_and_kpis_are_the_logs()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, _, _) = await IngestedAsync(client, "Аналитика J5", Log());
        await Json(await client.PutAsJsonAsync($"api/v1/business-processes/{process}/kpi-targets", new { targets = new[] { new { kind = "case-duration", name = "Срок заказа", targetValue = 48.0 } } }));
        var context = (await Json(await client.PostAsJsonAsync($"api/v1/business-processes/{process}/runs", new { }))).GetProperty("discoveryContextId").GetGuid();
        Assert.Equal("Completed", (await DiscoveryEndAsync(client, context)).GetProperty("status").GetString());

        var dfg = await Json(await client.GetAsync(Url("dfg", context)));
        var nodes = dfg.GetProperty("nodes").EnumerateArray().Where(n => n.GetProperty("type").GetString() == "default")
            .ToDictionary(n => n.GetProperty("id").GetString()!, n => n.GetProperty("data").GetProperty("frequency").GetInt32());
        Assert.Equal(new Dictionary<string, int> { ["Register"] = 6, ["Check"] = 8, ["Fix"] = 2, ["Approve"] = 6, ["Ship"] = 6 }, nodes);
        var edges = dfg.GetProperty("edges").EnumerateArray().Where(e => nodes.ContainsKey(e.GetProperty("source").GetString()!) && nodes.ContainsKey(e.GetProperty("target").GetString()!))
            .ToDictionary(e => e.GetProperty("id").GetString()!, e => e.GetProperty("data").GetProperty("frequency").GetInt32());
        Assert.Equal(new Dictionary<string, int> { ["Register->Check"] = 6, ["Check->Approve"] = 6, ["Approve->Ship"] = 6, ["Check->Fix"] = 2, ["Fix->Check"] = 2 }, edges);

        var variants = (await Json(await client.GetAsync(Url("variants", context)))).GetProperty("variants").EnumerateArray()
            .Select(v => (v.GetProperty("stepSequence").GetString(), v.GetProperty("caseCount").GetInt32()));
        Assert.Equal([("Register->Check->Approve->Ship", 4), ("Register->Check->Fix->Check->Approve->Ship", 2)], variants);
        var cycle = Assert.Single((await Json(await client.GetAsync(Url("dfg/cycles", context)))).EnumerateArray());
        Assert.Equal("short-loop", cycle.GetProperty("kind").GetString());
        Assert.Equal(["Check", "Fix"], cycle.GetProperty("nodeIds").EnumerateArray().Select(n => n.GetString()).Order());
        var fixedCase = await Json(await client.GetAsync(Url("dfg/case", context, "&caseId=O5")));
        Assert.Equal((6, 1), (fixedCase.GetProperty("stepCount").GetInt32(), fixedCase.GetProperty("reworkCount").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Url("dfg/case", context, "&caseId=O9"))).StatusCode);

        var completeness = await Json(await client.GetAsync(Url("completeness", context)));
        Assert.Equal((6, 6, "Register", "Ship"), (completeness.GetProperty("totalCases").GetInt32(), completeness.GetProperty("completeCases").GetInt32(),
            completeness.GetProperty("startActivities")[0].GetString(), completeness.GetProperty("endActivities")[0].GetString()));
        var kpi = (await Json(await client.GetAsync(Url("kpi/summary", context)))).GetProperty("outcomes")[0];
        Assert.Equal(("Срок заказа", "met", 0), (kpi.GetProperty("name").GetString(), kpi.GetProperty("status").GetString(), kpi.GetProperty("violatingCaseCount").GetInt32()));
    }

    [Fact]
    public async Task The_two_logs_are_compared_and_checked_against_the_process_model()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, _, _) = await IngestedAsync(client, "Сравнение J6", Log());
        var upload = await Json(await client.PostAsync("api/v0/ingestion/upload", Form(Log(second: true),
            ("businessProcessId", process.ToString()), ("sourceSystemTag", "orders.csv"), ("processName", "Заказы"), ("mappingJson", Mapping), ("mode", "append"))));
        var context = (await JobEndAsync(client, upload.GetProperty("id").GetGuid())).GetProperty("discoveryContextId").GetGuid();
        Assert.Equal("Completed", (await DiscoveryEndAsync(client, context)).GetProperty("status").GetString());

        const string March = "&fromA=2026-03-01T00:00:00Z&toA=2026-04-01T00:00:00Z", April = "&fromB=2026-04-01T00:00:00Z&toB=2026-05-01T00:00:00Z";
        var compared = (await Json(await client.GetAsync(Url("dfg/compare", context, March + April)))).GetProperty("nodes").EnumerateArray()
            .Where(n => n.GetProperty("type").GetString() == "default").ToDictionary(n => n.GetProperty("id").GetString()!, n => n.GetProperty("data").GetProperty("diffStatus").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["Register"] = "common", ["Check"] = "common", ["Fix"] = "common", ["Approve"] = "removed", ["Sign"] = "added", ["Ship"] = "common" }, compared);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(Url("dfg/compare", context, "&fromA=2026-04-01T00:00:00Z&toA=2026-03-01T00:00:00Z" + April))).StatusCode);
        var metrics = (await Json(await client.GetAsync(Url("metrics/compare", context, "&measure=EventCount&splitDate=2026-04-01T00:00:00Z")))).GetProperty("rows").EnumerateArray()
            .ToDictionary(r => r.GetProperty("key").GetString()!, r => (r.GetProperty("valueBefore").GetDouble(), r.GetProperty("valueAfter").GetDouble()));
        Assert.Equal(((6.0, 0.0), (0.0, 6.0), (8.0, 8.0)), (metrics["Approve"], metrics["Sign"], metrics["Check"]));

        // the process's model: the BPMN map generated from its case lens (its intent map)
        var map = await Json(await client.PostAsJsonAsync("api/v0/intelligence/ocpm/generate-intent-map", new { businessProcessId = process, objectType = "Case" }));
        Assert.Equal(6, map.GetProperty("activityCount").GetInt32());
        Assert.Equal(map.GetProperty("mapId").GetGuid(), (await Json(await client.GetAsync($"api/v1/business-processes/{process}"))).GetProperty("intentMapId").GetGuid());
        var conformance = await Json(await client.PostAsJsonAsync("api/v0/intelligence/conformance/run", new { businessProcessId = process, fromUtc = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), toUtc = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc) }));
        Assert.Equal((12, 1.0, 0), (conformance.GetProperty("traceCount").GetInt32(), conformance.GetProperty("fitness").GetDouble(), conformance.GetProperty("deviationCount").GetInt32()));
        var quality = (await Json(await client.GetAsync(Url("model-quality", context)))).GetProperty("quality");
        Assert.Equal(("complete", 1.0), (quality.GetProperty("status").GetString(), quality.GetProperty("fitness").GetDouble()));
    }

    [Fact]
    public async Task An_insight_is_dismissed_into_a_suppression_rule_and_a_recommendation_accepted()
    {
        if (await pm.Value is not var (_, client)) return;
        // two orders still open for days (one registered, one checked): what the recommendations are made for
        var (process, _, _) = await IngestedAsync(client, "Инсайты J11", Log() + "O7,Register,2026-03-04 09:00:00,anna\nO7,Check,2026-03-04 12:00:00,boris\nO8,Register,2026-03-05 10:00:00,anna\n");
        var bp = $"api/v1/business-processes/{process}";
        // a day's target for an order: the open ones are at risk of missing it
        await Json(await client.PutAsJsonAsync($"{bp}/kpi-targets", new { targets = new[] { new { kind = "case-duration", name = "Срок заказа", targetValue = 24.0 } } }));
        await DiscoveryEndAsync(client, (await Json(await client.PostAsJsonAsync($"{bp}/runs", new { }))).GetProperty("discoveryContextId").GetGuid());
        var insight = Assert.Single((await Json(await client.GetAsync($"{bp}/insights"))).EnumerateArray());
        var findingKey = insight.GetProperty("findingKey").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{bp}/insights?limit=0")).StatusCode);
        // the reason as its number (FalsePositive): the API takes enums as numbers
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"{bp}/insights/{insight.GetProperty("id").GetGuid()}/dismiss", new { reason = 0, comment = "шум" })).StatusCode);
        Assert.Equal(0, (await Json(await client.GetAsync($"{bp}/insights"))).GetArrayLength());
        Assert.True((await Json(await client.GetAsync($"{bp}/insights?includeDismissed=true")))[0].GetProperty("isDismissed").GetBoolean());
        var rule = Assert.Single((await Json(await client.PostAsync($"{bp}/insights/suppression-rules/refresh", null))).EnumerateArray());
        Assert.Equal((findingKey, "FalsePositive", "Active"), (rule.GetProperty("findingKey").GetString(), rule.GetProperty("reason").GetString(), rule.GetProperty("status").GetString()));

        var recommendations = (await Json(await client.GetAsync($"{bp}/recommendations"))).EnumerateArray().ToDictionary(r => r.GetProperty("key").GetString()!, r => r.GetProperty("id").GetGuid());
        var accepted = await Json(await client.PostAsync($"{bp}/recommendations/{recommendations["bottleneck-relief:Check"]}/accept", null));
        Assert.Equal(("accepted", "Check"), (accepted.GetProperty("status").GetString(), accepted.GetProperty("targetActivity").GetString()));
        Assert.Equal("accepted", (await Json(await client.GetAsync($"{bp}/recommendations"))).EnumerateArray().Single(r => r.GetProperty("key").GetString() == "bottleneck-relief:Check").GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_what_if_without_the_fix_and_a_scenario_plan_are_projected_on_the_log_and_the_forecast_backtested()
    {
        if (await pm.Value is not var (_, client)) return;
        var (_, _, context) = await IngestedAsync(client, "Что если J7", Log());
        // the two looping orders lose their Fix (6 h and 7 h)
        var whatIf = await Json(await client.PostAsJsonAsync(Url("whatif", context), new { interventions = new[] { new { type = "eliminate", activity = "Fix", value = 1.0 } } }));
        Assert.Equal((13.0, 107.0, 94.0), (whatIf.GetProperty("savedHours").GetDouble(), whatIf.GetProperty("baseline").GetProperty("totalCaseHours").GetDouble(), whatIf.GetProperty("projected").GetProperty("totalCaseHours").GetDouble()));
        var unknown = await client.PostAsJsonAsync(Url("whatif", context), new { interventions = new[] { new { type = "teleport", activity = "Fix", value = 1.0 } } });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);

        var plan = await Json(await client.PostAsJsonAsync(Url("scenario-plan", context), new { steps = new object[] { new { kind = "exclude", activity = "Fix" },
            new { kind = "insert", fromActivity = "Approve", toActivity = "Ship", newSteps = new[] { new { name = "Pack", durationMinHours = 1.0, durationModeHours = 2.0, durationMaxHours = 3.0 } } } } }));
        var nodes = plan.GetProperty("graphDiff").GetProperty("nodes").EnumerateArray().ToDictionary(n => n.GetProperty("id").GetString()!, n => n.GetProperty("diffStatus").GetString());
        Assert.Equal(("added", "removed", "common"), (nodes["Pack"], nodes["Fix"], nodes["Check"]));
        Assert.Equal(6, plan.GetProperty("affectedCaseCount").GetInt32());

        // the back-test needs a longer history: 120 finished orders (84 to train on, 36 held out) and two still open
        var (_, _, longer) = await IngestedAsync(client, "Бэктест J7", Log(cases: 120) + "O121,Register,2026-07-20 09:00:00,anna\nO122,Register,2026-07-20 10:00:00,anna\n");
        var backtest = await Json(await client.GetAsync(Url("predictive/backtest", longer)));
        Assert.Equal((84, 36, JsonValueKind.Null), (backtest.GetProperty("trainCases").GetInt32(), backtest.GetProperty("testCases").GetInt32(), backtest.GetProperty("slaHours").ValueKind));
        Assert.Equal(["ML (FastTree)", "Эмпирика (baseline)"], backtest.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("modelName").GetString()));
    }

    [Fact]
    public async Task The_performers_graph_a_performers_activities_and_two_periods_compared()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, _, _) = await IngestedAsync(client, "Люди J13", Log());
        var bp = $"api/v1/business-processes/{process}/people-graph";
        var graph = await Json(await client.GetAsync(bp));
        Assert.Equal(new Dictionary<string, int> { ["anna"] = 14, ["boris"] = 14 }, graph.GetProperty("nodes").EnumerateArray().ToDictionary(n => n.GetProperty("key").GetString()!, n => n.GetProperty("eventCount").GetInt32()));
        // anna hands over to boris twice in a straight order and three times in a looping one
        Assert.Equal(new Dictionary<string, int> { ["anna>boris"] = 14, ["boris>anna"] = 8 }, graph.GetProperty("handoverEdges").EnumerateArray()
            .ToDictionary(e => e.GetProperty("fromKey").GetString() + ">" + e.GetProperty("toKey").GetString(), e => e.GetProperty("count").GetInt32()));
        Assert.Equal(["Approve", "Fix", "Register"], (await Json(await client.GetAsync($"{bp}/performer-activities?key=anna"))).EnumerateArray().Select(a => a.GetString()).Order());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{bp}/performer-activities")).StatusCode);

        var compared = await Json(await client.GetAsync($"{bp}/compare?baselineFrom=2026-03-01&baselineTo=2026-03-06&candidateFrom=2026-03-06&candidateTo=2026-03-12"));
        var anna = compared.GetProperty("nodes").EnumerateArray().Single(n => n.GetProperty("key").GetString() == "anna");
        Assert.Equal(("common", 6, 8), (anna.GetProperty("status").GetString(), anna.GetProperty("eventCountBefore").GetInt32(), anna.GetProperty("eventCountAfter").GetInt32()));
    }

    /// <summary>The text of a DOCX's body.</summary>
    static async Task<string> DocxTextAsync(HttpResponseMessage response)
    {
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", response.Content.Headers.ContentType?.MediaType);
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return string.Concat(System.Xml.Linq.XDocument.Parse(await reader.ReadToEndAsync()).Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
    }

    [Fact]
    public async Task The_review_is_read_as_tiptap_and_exported_as_docx_naming_the_slow_activities()
    {
        if (await pm.Value is not var (_, client)) return;
        var (_, _, context) = await IngestedAsync(client, "Обзор J10", Log());
        var tiptap = await (await client.GetAsync(Url("review/tiptap", context))).Content.ReadAsStringAsync();
        Assert.Equal("doc", JsonDocument.Parse(tiptap).RootElement.GetProperty("type").GetString());
        var exported = await DocxTextAsync(await client.GetAsync(Url("review/export", context)));
        // the review's findings name the log's slow steps: Fix and the reworked Check
        Assert.Contains("Обзор процесса: Обзор J10", exported);
        Assert.Contains("«Fix» — узкое место", exported);
        Assert.Contains("«Check» — повторы", exported);
        var edited = await client.PostAsJsonAsync(Url("review/export-docx", context), new { tipTapJson = tiptap.Replace("Fix", "Rework") });
        Assert.Contains("«Rework» — узкое место", await DocxTextAsync(edited));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync(Url("review/export-docx", context), new { tipTapJson = " " })).StatusCode);
    }

    [Fact]
    public async Task A_replay_and_a_narration_stream_over_the_hub_and_an_element_is_explained()
    {
        if (await pm.Value is not var (_, client)) return;
        var (_, _, context) = await IngestedAsync(client, "Воспроизведение J8", Log());
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(client.BaseAddress!, "hubs/intelligence"), o => o.AccessTokenProvider = () => Task.FromResult(client.DefaultRequestHeaders.Authorization?.Parameter))
            .Build();
        var (ticks, segments) = (new List<JsonElement>(), new List<JsonElement>());
        var (replayEnd, narrationEnd) = (new TaskCompletionSource(), new TaskCompletionSource());
        hub.On<JsonElement>("replay-tick", tick => { lock (ticks) ticks.Add(tick); });
        hub.On("replay-end", () => replayEnd.TrySetResult());
        hub.On<JsonElement>("narration-segment", segment => { lock (segments) segments.Add(segment); });
        hub.On("narration-end", () => narrationEnd.TrySetResult());
        await hub.StartAsync();
        await hub.InvokeAsync("SubscribeReplay", context);
        await hub.InvokeAsync("SubscribeNarration", context);

        var window = new { contextId = context, from = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), to = new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc) };
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("api/v0/intelligence/dfg/replay/start", window)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("api/v0/intelligence/dfg/narration/storytelling/start", window)).StatusCode);
        await Task.WhenAll(replayEnd.Task, narrationEnd.Task).WaitAsync(TimeSpan.FromSeconds(60));
        // a tick for each step from one activity to the next (28 events of 6 orders), the loop's among them
        Assert.Equal(22, ticks.Count);
        Assert.Equal(2, ticks.Count(t => t.GetProperty("source").GetString() == "Check" && t.GetProperty("target").GetString() == "Fix"));
        Assert.Contains("Check (8)", Assert.Single(segments).GetProperty("text").GetString());

        var explained = await Json(await client.PostAsJsonAsync("api/v0/intelligence/explain", new { elementType = "dfg-node", elementId = "Check", contextId = context }));
        // the stand-in answers with the prompt: the element's context as the model is given it
        Assert.Contains("Активность: Check\nЧастота: 8", explained.GetProperty("explanation").GetString());
    }

    [Fact]
    public async Task A_graph_intent_and_a_scenario_intent_are_compiled_through_the_model()
    {
        if (await pm.Value is not var (_, client)) return;
        var (process, _, context) = await IngestedAsync(client, "Копилот J9", Log());
        // the stand-in answers with the prompt it is given: the JSON after the words is the model's answer
        object Graph(string utterance) => new { businessProcessId = process, contextId = context, utterance, snapshot = new { colorBy = "frequency" },
            availableObjectTypes = new[] { "Case" }, dataSpanStart = "2026-03-03", dataSpanEnd = "2026-03-10" };
        var graph = await Json(await client.PostAsJsonAsync("api/v0/intelligence/graph-intent",
            Graph("покажи, где переделки " + """{"colorBy":"rework","narration":"Подсветил переделки","rationale":"просили повторы"}""")));
        Assert.True(graph.GetProperty("understood").GetBoolean());
        Assert.Equal(("rework", "Подсветил переделки"), (graph.GetProperty("intent").GetProperty("colorBy").GetString(), graph.GetProperty("intent").GetProperty("narration").GetString()));
        var empty = await client.PostAsJsonAsync("api/v0/intelligence/graph-intent", Graph("  "));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);

        var scenario = await Json(await client.PostAsJsonAsync("api/v0/intelligence/CompileScenarioIntent/graph-copilot/scenario-intent", new { businessProcessId = process,
            utterance = "добавь упаковку между Approve и Ship на два часа " + """{"fromActivity":"Approve","toActivity":"Ship","newActivity":"Pack","durationMinHours":1,"durationModeHours":2,"durationMaxHours":3}""",
            availableActivities = new[] { "Register", "Check", "Fix", "Approve", "Ship" }, dataSpanStart = "2026-03-03", dataSpanEnd = "2026-03-10" }));
        Assert.True(scenario.GetProperty("understood").GetBoolean());
        var intent = scenario.GetProperty("intent");
        Assert.Equal(("Approve", "Ship", "Pack", 2.0), (intent.GetProperty("fromActivity").GetString(), intent.GetProperty("toActivity").GetString(), intent.GetProperty("newActivity").GetString(), intent.GetProperty("durationModeHours").GetDouble()));
    }
}
