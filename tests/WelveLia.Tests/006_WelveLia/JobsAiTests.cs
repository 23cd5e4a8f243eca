using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Http;
using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.AI.Configuration;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>AI jobs and /mcp through the started server, its AI provider the LLM stand-in set in the AI settings.</summary>
[Collection("Server")]
public class JobsAiTests
{
    static readonly Lazy<Task<string>> llm = new(async () =>
    {
        var app = LlmEndpoint.Create(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/v1";
    });

    static readonly Lazy<Task<(ServerFixture server, HttpClient client, string url)?>> ai = new(SetUpAsync);

    /// <summary>
    /// The admin's client (signed in once: each sign-in blocks the user's earlier tokens, and two in one second give the same
    /// token), with the AI provider set to the stand-in through the settings endpoint, as an admin sets it.
    /// </summary>
    static Task<(ServerFixture server, HttpClient client, string url)?> AiClientAsync() => ai.Value;

    static async Task<(ServerFixture server, HttpClient client, string url)?> SetUpAsync()
    {
        if (await ServerFixture.Shared is not { } server) return null;
        var url = await llm.Value;
        // the intelligence chat is in the process-mining module, which an operator switches on in the settings (Features:ProcessMiningModule)
        if (Environment.GetEnvironmentVariable("Features__ProcessMiningModule") is null)
        {
            Environment.SetEnvironmentVariable("Features__ProcessMiningModule", "true");
            ((IConfigurationRoot)server.Services.GetRequiredService<IConfiguration>()).Reload();
        }
        // the settings and the assistant ask for a Professional licence, the assistant's settings for one licensed for editing
        await Task.Delay(1000); // after another class's sign-in, a second apart
        var client = await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        object Group(string provider) => new { settings = new Dictionary<string, object>
        {
            ["Provider"] = new { value = provider }, ["Endpoint"] = new { value = url }, ["ModelID"] = new { value = "stand-in" },
            ["ApiKey"] = new { type = "password", value = "stand-in-key" }
        } };
        var saved = await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["chatAi"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" }, ["Completion"] = Group("openai"), ["Embedding"] = Group("openai") } },
            ["processmining"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        return (server, client, url);
    }

    [Fact]
    public async Task Provider_validated_models_listed_knowledge_base_embedded_and_searched_budget_kept()
    {
        if (await AiClientAsync() is not var (server, client, url)) return;

        // the stored key is the one the validation takes when none is sent
        await Json(await client.PostAsJsonAsync("api/v0/ai-assistant-settings/validate-completion", new { provider = "openai", endpoint = url, modelId = "stand-in" }));
        var models = await Json(await client.GetAsync($"api/v0/ai-assistant-settings/models/openai?endpoint={Uri.EscapeDataString(url)}"));
        Assert.Equal("stand-in", models[0].GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("api/v0/ai-assistant-settings/check-infrastructure")).StatusCode);

        var kb = Path.GetFullPath(server.Services.GetRequiredService<IOptions<KnowledgeBaseSettings>>().Value.DocumentsPath);
        Directory.CreateDirectory(kb);
        File.WriteAllText(Path.Combine(kb, "k3-orders.md"), "# Заказы\n\nЗаказ принимает менеджер и передаёт его на склад.");
        File.WriteAllText(Path.Combine(kb, "k3-payments.md"), "# Оплата\n\nСчёт выставляет бухгалтерия после отгрузки.");
        var generated = await Json(await client.PostAsJsonAsync("api/v0/ai-assistant/knowledge-base/generate-all-embeddings", new { }));
        var ours = generated.GetProperty("results").EnumerateArray().Where(r => r.GetProperty("sourceFileName").GetString()!.StartsWith("k3-")).ToList();
        Assert.Equal(2, ours.Count);
        Assert.All(ours, r => Assert.True(r.GetProperty("fragmentCount").GetInt32() > 0));
        Assert.True(File.Exists(Path.Combine(kb, "k3-orders.embeddings.json")));

        // the knowledge base's documents are indexed at the server's start: a second start on the same databases indexes them
        await server.AgainAsync(async again =>
        {
            using var scope = again.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WelveLia.AI.Persistence.AiDbContext>();
            for (var i = 0; i < 100 && await db.DocFragments.CountAsync(f => f.ContentPlain.Contains("склад") || f.ContentPlain.Contains("бухгалтерия")) < 2; i++) await Task.Delay(100);
        });
        // a start logs out the users signed in before it (it clears their tokens' expiry jobs): the admin signs in again
        await Task.Delay(1000);
        client.DefaultRequestHeaders.Authorization = (await server.AdminClientAsync(PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit)).DefaultRequestHeaders.Authorization;
        foreach (var file in Directory.GetFiles(kb, "k3-*")) File.Delete(file);

        // the assistant's knowledge-base tool searches them (full text and pgvector): the payments fragment comes first
        var session = Guid.NewGuid();
        await Json(await SendAsync(client, session, "Вызови SearchKnowledgeBase {\"query\":\"Кто выставляет счёт?\"}"));
        var answer = "";
        for (var i = 0; i < 100 && !answer.Contains("Фрагмент"); i++, await Task.Delay(100))
            answer = (await Json(await client.GetAsync($"api/v0/ai-assistant/get-session?id={session}"))).GetProperty("messages").ToString();
        Assert.Contains("[Фрагмент #1] Раздел: Оплата", answer);
        Assert.Contains("Счёт выставляет бухгалтерия", answer);

        await Json(await client.PostAsJsonAsync("api/v0/ai/statistics/budgets", new { scope = "global", scopeId = "all", monthlyLimitTokens = 100000 }));
        var summary = await Json(await client.GetAsync("api/v0/ai/statistics/summary"));
        Assert.Equal(100000, summary.GetProperty("budget").GetProperty("monthlyLimitTokens").GetInt64());

        // a user who only views the AI module (as every user does) reads the budget and does not change it
        var (viewer, _) = await server.UserClientAsync(client, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("api/v0/ai/statistics/budgets", new { scope = "global", scopeId = "all", monthlyLimitTokens = 1 })).StatusCode);
        Assert.Equal(100000, (await Json(await viewer.GetAsync("api/v0/ai/statistics/summary"))).GetProperty("budget").GetProperty("monthlyLimitTokens").GetInt64());
    }

    [Fact]
    public async Task A_model_the_provider_does_not_serve_is_refused()
    {
        if (await AiClientAsync() is not var (_, client, url)) return;
        var response = await client.PostAsJsonAsync("api/v0/ai-assistant-settings/validate-completion", new { provider = "openai", endpoint = url, apiKey = "k", modelId = "no-such-model" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        Assert.Contains("no-such-model", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_stored_key_goes_only_to_the_stored_endpoint()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var response = await client.PostAsJsonAsync("api/v0/ai-assistant-settings/validate-completion", new { provider = "openai", endpoint = "http://127.0.0.1:9/v1", modelId = "stand-in" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    static HubConnection Hub(HttpClient client, string path) => new HubConnectionBuilder()
        .WithUrl(new Uri(client.BaseAddress!, path), o => o.AccessTokenProvider = () => Task.FromResult(client.DefaultRequestHeaders.Authorization?.Parameter))
        .Build();

    static Task<HttpResponseMessage> SendAsync(HttpClient client, Guid session, string message, string? messageId = null) =>
        client.PostAsync("api/v0/ai-assistant/send", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sessionId"] = session.ToString(), ["messageId"] = messageId ?? Guid.NewGuid().ToString(), ["message"] = message
        }));

    [Fact]
    public async Task Assistant_answers_two_messages_and_its_sessions_are_listed_renamed_pinned_branched_searched()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var (session, question) = (Guid.NewGuid(), Guid.NewGuid().ToString());
        await Json(await SendAsync(client, session, "Как оформить заказ?", question));

        await using var hub = Hub(client, "actionhub");
        var answers = new List<JsonElement>();
        hub.On<JsonElement>("onAiCallbackEvent", e => { lock (answers) answers.Add(e); });
        await hub.StartAsync();
        await hub.InvokeAsync("AddAiCallbackSubscriber", session);
        await Json(await SendAsync(client, session, "Кто согласует счёт?"));
        bool Answered() { lock (answers) return answers.Any(e => e.GetProperty("authorRole").GetInt32() == 2 && e.GetProperty("message").GetString() == "Кто согласует счёт?"); }
        for (var i = 0; i < 50 && !Answered(); i++) await Task.Delay(100);
        Assert.True(Answered());

        await Json(await client.PutAsJsonAsync("api/v0/ai-assistant/rename-session", new { sessionId = session, newName = "Заказы" }));
        await Json(await client.PostAsync($"api/v0/ai-assistant/pin-session?sessionId={session}", null));
        var listed = (await Json(await client.GetAsync("api/v0/ai-assistant/get-list"))).EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == session);
        Assert.Equal("Заказы", listed.GetProperty("name").GetString());
        Assert.True(listed.GetProperty("isPinned").GetBoolean());
        Assert.Equal(4, listed.GetProperty("messageCount").GetInt32());

        // the first answer becomes the session's active branch
        var messages = (await Json(await client.GetAsync($"api/v0/ai-assistant/get-session?id={session}"))).GetProperty("messages");
        var firstAnswer = messages[1].GetProperty("id").GetGuid();
        await Json(await client.PostAsync($"api/v0/ai-assistant/select-branch?sessionId={session}&messageId={firstAnswer}", null));
        Assert.Equal(firstAnswer, (await Json(await client.GetAsync($"api/v0/ai-assistant/get-session?id={session}"))).GetProperty("activeLeafMessageId").GetGuid());

        var found = await Json(await client.GetAsync("api/v0/ai-assistant/search?query=" + Uri.EscapeDataString("согласует")));
        Assert.Contains(found.EnumerateArray(), r => r.ToString().Contains(session.ToString()));
        await Json(await client.PostAsync($"api/v0/ai-assistant/cancel-generation?sessionId={session}", null));
        // the first question's id sent in another session leaves that question as it was
        await SendAsync(client, Guid.NewGuid(), "Чужой вопрос", question);
        Assert.Equal("Как оформить заказ?", (await Json(await client.GetAsync($"api/v0/ai-assistant/get-session?id={session}"))).GetProperty("messages")
            .EnumerateArray().Single(m => m.GetProperty("id").GetString() == question).GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_file_sent_with_a_message_is_read_back_on_the_message()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var (session, name) = (Guid.NewGuid(), $"orders-{Guid.NewGuid():N}.txt");
        var form = new MultipartFormDataContent { { new StringContent(session.ToString()), "sessionId" }, { new StringContent(Guid.NewGuid().ToString()), "messageId" }, { new StringContent("Что в файле?"), "message" } };
        form.Add(new ByteArrayContent("Номер;Сумма"u8.ToArray()) { Headers = { ContentType = new("text/plain") } }, "files", name);
        await Json(await client.PostAsync("api/v0/ai-assistant/send", form));
        var question = (await Json(await client.GetAsync($"api/v0/ai-assistant/get-session?id={session}"))).GetProperty("messages")[0];
        Assert.Equal(name, question.GetProperty("attachedFiles").EnumerateArray().Single().GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_message_id_that_is_no_guid_is_refused_and_starts_no_session()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var session = Guid.NewGuid();
        var response = await SendAsync(client, session, "Привет", "not-a-guid");
        Assert.False(response.IsSuccessStatusCode);
        Assert.Contains("Invalid message id", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"api/v0/ai-assistant/cancel-generation?sessionId={session}", null)).StatusCode);
    }

    [Fact]
    public async Task Mcp_endpoint_initializes_with_a_token_and_refuses_without()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var endpoint = new Uri(client.BaseAddress!, "mcp");
        var options = new HttpClientTransportOptions { Endpoint = endpoint, AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + client.DefaultRequestHeaders.Authorization!.Parameter } };
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(options));
        Assert.False(string.IsNullOrEmpty(mcp.ServerInfo.Name));
        Assert.False(string.IsNullOrEmpty(mcp.NegotiatedProtocolVersion));
        // the server registers no MCP tools (the code declares none): it offers no tools, and tools/list is answered "not available"
        Assert.Null(mcp.ServerCapabilities.Tools);
        Assert.Contains("is not available", (await Assert.ThrowsAnyAsync<Exception>(() => mcp.ListToolsAsync().AsTask())).Message);

        var anonymous = new HttpClient();
        var refused = await anonymous.PostAsync(endpoint, new StringContent("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"t","version":"1"}}}""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Intelligence_chat_keeps_an_attachment_lists_skills_and_answers_with_a_tool_result()
    {
        if (await AiClientAsync() is not var (server, client, _)) return;
        var session = Guid.NewGuid();
        await Json(await SendAsync(client, session, "Начнём"));

        var form = new MultipartFormDataContent { { new StringContent(session.ToString()), "sessionId" } };
        form.Add(new ByteArrayContent("Номер;Сумма\n1;100"u8.ToArray()) { Headers = { ContentType = new("text/csv") } }, "file", "orders.csv");
        var uploaded = await Json(await client.PostAsync("api/v0/intelligence/chat/attachments/upload", form));
        var read = await Json(await client.GetAsync($"api/v0/intelligence/chat/attachments/get/{uploaded.GetProperty("id").GetGuid()}"));
        Assert.Equal("orders.csv", read.GetProperty("fileName").GetString());
        Assert.NotEmpty((await Json(await client.GetAsync("api/v0/intelligence/skills"))).GetProperty("skills").EnumerateArray());

        await using var hub = Hub(client, "actionhub");
        var events = new List<JsonElement>();
        hub.On<JsonElement>("onAiCallbackEvent", e => { lock (events) events.Add(e); });
        await hub.StartAsync();
        await hub.InvokeAsync("SendIntelligenceMessage", new { sessionId = session.ToString(), message = "Вызови ListOperatorConnections" });
        // the stand-in calls the tool the message names; the answer carries what the tool read (the operator connections)
        bool Answered() { lock (events) return events.Any(e => e.TryGetProperty("message", out var m) && m.GetString()!.Contains("Оператор")); }
        for (var i = 0; i < 100 && !Answered(); i++) await Task.Delay(100);
        Assert.True(Answered());
        // a tool under the event-log load right creates a business process
        await hub.InvokeAsync("SendIntelligenceMessage", new { sessionId = session.ToString(), message = "Вызови CreateBusinessProcess {\"name\":\"Orders by agent\"}" });
        bool Created() { lock (events) return events.Any(e => e.TryGetProperty("message", out var m) && m.GetString()!.Contains("«Orders by agent» создан")); }
        for (var i = 0; i < 100 && !Created(); i++) await Task.Delay(100);
        Assert.True(Created());

        // on a process's home page the chat saves an object type: it is the user's, not the AI system's
        var process = await LicensedProcessAsync(server, client);
        await hub.InvokeAsync("SendIntelligenceMessage", new { sessionId = session.ToString(), pageContext = new { pageId = "home", entityContext = new { businessProcessId = process } },
            message = "Вызови SaveObjectTypeDefinition {\"typeName\":\"Order\",\"category\":\"Process\",\"sourceSystem\":\"ERP\",\"idExtractionJson\":\"{\\\"attribute\\\":\\\"order_id\\\"}\"}" });
        bool Saved() { lock (events) return events.Any(e => e.TryGetProperty("message", out var m) && m.GetString()!.Contains("Order/ERP")); }
        for (var i = 0; i < 100 && !Saved(); i++) await Task.Delay(100);
        using var scope = server.Services.CreateScope();
        var type = await scope.ServiceProvider.GetRequiredService<WelveLia.AI.Persistence.AiDbContext>().ObjectTypeDefinitions.SingleAsync(t => t.BusinessProcessId == process);
        Assert.NotEqual(WelveLia.AI.Models.Audit.SystemActorIds.AiSystem, type.OwnerUserId);
    }

    [Fact]
    public async Task An_empty_attachment_is_refused()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var form = new MultipartFormDataContent { { new StringContent(Guid.NewGuid().ToString()), "sessionId" }, { new ByteArrayContent([]), "file", "empty.csv" } };
        var response = await client.PostAsync("api/v0/intelligence/chat/attachments/upload", form);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Файл пуст", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Memory_keeps_organization_knowledge_and_insight_feedback()
    {
        if (await AiClientAsync() is not var (server, client, _)) return;
        var patched = await client.PatchAsJsonAsync("api/v0/ai/memory/organization", new { industry = "Логистика", companySize = "200", processMaturity = 3 });
        Assert.Equal(HttpStatusCode.NoContent, patched.StatusCode);
        var organization = await Json(await client.GetAsync("api/v0/ai/memory/organization"));
        Assert.Equal("Логистика", organization.GetProperty("industry").GetString());
        Assert.Equal(3, organization.GetProperty("processMaturity").GetInt32());

        var insight = Guid.NewGuid();
        var feedback = await client.PostAsJsonAsync($"api/v0/ai/memory/insights/{insight}/feedback", new { feedback = 0, comment = "помогло" });
        Assert.Equal(HttpStatusCode.NoContent, feedback.StatusCode);
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WelveLia.AI.Persistence.AiDbContext>();
        Assert.Equal("помогло", db.InsightFeedbacks.Single(f => f.InsightId == insight).UserComment);
    }

    /// <summary>An MCP server on 127.0.0.1 with the operator's list_sources tool, answering only the bearer token "operator-pat".</summary>
    static readonly Lazy<Task<string>> operatorMcp = new(async () =>
    {
        var builder = WebApplication.CreateSlimBuilder(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        builder.Services.AddMcpServer().WithHttpTransport().WithTools([McpServerTool.Create(
            () => """[{"id":"jira-1","name":"Jira","type":"tracker"}]""", new McpServerToolCreateOptions { Name = "list_sources" })]);
        var app = builder.Build();
        app.Use((ctx, next) => ctx.Request.Headers.Authorization == "Bearer operator-pat" ? next() : Results.Unauthorized().ExecuteAsync(ctx));
        app.MapMcp("/mcp");
        await app.StartAsync();
        return app.Urls.First();
    });

    static async Task<Guid> AddOperatorAsync(HttpClient client, string pat) =>
        (await Json(await client.PostAsJsonAsync("api/v0/ai/integrations/operators", new { name = "Оператор " + pat, baseUrl = await operatorMcp.Value, pat }))).GetProperty("id").GetGuid();

    [Fact]
    public async Task An_MCP_operator_is_added_checked_and_lists_its_sources()
    {
        if (await AiClientAsync() is not var (server, client, _)) return;
        var id = await AddOperatorAsync(client, "operator-pat");
        var health = await Json(await client.PostAsync($"api/v0/ai/integrations/operators/{id}/health", null));
        Assert.Equal("healthy", health.GetProperty("status").GetString());
        Assert.Equal(1, health.GetProperty("sourcesCount").GetInt32());
        var sources = await Json(await client.GetAsync($"api/v0/ai/integrations/operators/{id}/sources"));
        Assert.Equal("Jira", sources[0].GetProperty("name").GetString());
        var listed = (await Json(await client.GetAsync("api/v0/ai/integrations/operators"))).EnumerateArray().Single(o => o.GetProperty("id").GetGuid() == id);
        Assert.Equal("healthy", listed.GetProperty("healthStatus").GetString());

        // a user who only views the AI module lists it, and adds, changes and removes none
        var (viewer, _) = await server.UserClientAsync(client, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        Assert.Contains((await Json(await viewer.GetAsync("api/v0/ai/integrations/operators"))).EnumerateArray(), o => o.GetProperty("id").GetGuid() == id);
        Assert.Equal([HttpStatusCode.Forbidden, HttpStatusCode.Forbidden, HttpStatusCode.Forbidden], new[]
        {
            (await viewer.PostAsJsonAsync("api/v0/ai/integrations/operators", new { name = "Оператор", baseUrl = await operatorMcp.Value, pat = "operator-pat" })).StatusCode,
            (await viewer.PutAsJsonAsync($"api/v0/ai/integrations/operators/{id}", new { pat = "wrong-pat" })).StatusCode,
            (await viewer.DeleteAsync($"api/v0/ai/integrations/operators/{id}")).StatusCode,
        });
        Assert.Equal("healthy", (await Json(await client.PostAsync($"api/v0/ai/integrations/operators/{id}/health", null))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task An_operator_whose_token_the_server_refuses_is_marked_unhealthy()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var id = await AddOperatorAsync(client, "wrong-pat");
        var health = await Json(await client.PostAsync($"api/v0/ai/integrations/operators/{id}/health", null));
        Assert.Equal("error", health.GetProperty("status").GetString());
    }

    /// <summary>Behind the licence check: a process-mining licence row for one business process, as an uploaded licence leaves it.</summary>
    static async Task AddLicenceAsync(ServerFixture server)
    {
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
        db.ProcessMiningLicenses.Add(new ProcessMiningLicense { LicenseUID = Guid.NewGuid().ToString(), LicenseStatus = LicenseStatus.Active, StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(1) });
        await db.SaveChangesAsync();
    }

    static async Task<Guid> LicensedProcessAsync(ServerFixture server, HttpClient client)
    {
        await AddLicenceAsync(server);
        return (await Json(await client.PostAsJsonAsync("api/v1/business-processes", new { name = "Закупки", defaultWindowDays = 30, mapVersionPolicy = "WindowEnd" }))).GetProperty("id").GetGuid();
    }

    [Fact]
    public async Task An_agent_run_is_audited_and_a_second_one_cancelled_with_its_event()
    {
        if (await AiClientAsync() is not var (server, client, _)) return;
        var process = await LicensedProcessAsync(server, client);
        Task<JsonElement> StartAsync(string message) => client.PostAsJsonAsync($"api/v1/agent-runs?businessProcessId={process}", new { skillId = "observability-advisor", entryPoint = "manual", triggerPayload = message }).ContinueWith(r => Json(r.Result)).Unwrap();
        var first = (await StartAsync("Вызови GetBusinessProcessOverview")).GetProperty("id").GetGuid();

        await using var hub = Hub(client, "hubs/intelligence");
        var cancelled = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("agent-run-cancelled", e => cancelled.TrySetResult(e));
        await hub.StartAsync();
        // a run that finished before the cancel reached it (the stand-in answers fast) is started anew
        Guid second;
        var tries = 0;
        do
        {
            second = (await StartAsync("Оцени режим наблюдения")).GetProperty("id").GetGuid();
            await hub.InvokeAsync("SubscribeAgentRun", second);
        }
        while ((await Json(await client.PostAsJsonAsync($"api/v1/agent-runs/{second}/cancel", new { reason = "не нужен" }))).GetProperty("status").GetString() != "cancelled" && ++tries < 10);
        Assert.Equal(second, (await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("runId").GetGuid());

        var status = "running";
        for (var i = 0; i < 100 && status == "running"; i++, await Task.Delay(100))
            status = (await Json(await client.GetAsync($"api/v1/agent-runs/{first}"))).GetProperty("status").GetString();
        Assert.Equal("completed", status);
        var audit = (await Json(await client.GetAsync($"api/v1/agent-runs/{first}/audit"))).EnumerateArray().ToList();
        Assert.Contains(audit, e => e.GetProperty("entryType").GetString() == "LlmCall");
        Assert.Contains(audit, e => e.GetProperty("toolName").ToString() == "GetBusinessProcessOverview");
        Assert.Equal("cancelled", (await Json(await client.GetAsync($"api/v1/agent-runs/{second}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_skill_that_no_agent_serves_is_refused()
    {
        if (await AiClientAsync() is not var (server, client, _)) return;
        var process = await LicensedProcessAsync(server, client);
        var response = await client.PostAsJsonAsync($"api/v1/agent-runs?businessProcessId={process}", new { skillId = "no-such-skill", entryPoint = "manual" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("no-such-skill", await response.Content.ReadAsStringAsync());
    }

    static async Task<(HttpClient client, string apply, Guid mapId, Guid branchId)?> NewMapAsync()
    {
        if (await AiClientAsync() is not var (_, client, _)) return null;
        var map = await Json(await client.PostAsJsonAsync("api/v0/maps", new { title = "Заказ", notation = "bpmn", level = 1 }));
        var (mapId, branchId) = (map.GetProperty("mapId").GetGuid(), map.GetProperty("branchId").GetGuid());
        return (client, $"api/v0/maps/{mapId}/branches/{branchId}/ai-map/apply", mapId, branchId);
    }

    [Fact]
    public async Task An_AI_generated_map_applied_to_a_branch_is_on_its_canvas()
    {
        if (await NewMapAsync() is not var (client, apply, mapId, branchId)) return;
        var applied = await Json(await client.PostAsJsonAsync(apply, new
        {
            nodes = new[] { new { id = "a", type = "task", label = "Принять заказ", x = 0, y = 0, width = 120, height = 60 }, new { id = "b", type = "task", label = "Отгрузить", x = 200, y = 0, width = 120, height = 60 } },
            connectors = new[] { new { id = "c", sourceId = "a", targetId = "b", waypoints = Array.Empty<object>() } }
        }));
        Assert.Equal(2, applied.GetProperty("nodeIds").GetArrayLength());
        // the canvas is the projection that the outbox worker writes
        var labels = new List<string>();
        for (var i = 0; i < 50 && labels.Count < 2; i++, await Task.Delay(100))
            if (await client.GetAsync($"api/v0/query/maps/{mapId}/branches/{branchId}/canvas") is { IsSuccessStatusCode: true } r)
                labels = (await Json(r)).GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("data").GetProperty("label").GetString()!).ToList();
        Assert.Equal(["Отгрузить", "Принять заказ"], labels.Order());
    }

    [Fact]
    public async Task A_map_with_a_node_type_the_notation_lacks_is_refused()
    {
        if (await NewMapAsync() is not var (client, apply, _, _)) return;
        var response = await client.PostAsJsonAsync(apply, new { nodes = new[] { new { id = "a", type = "no-such-shape", label = "?" } } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("no-such-shape", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Process_knowledge_is_calibrated_from_a_logs_discovery_and_a_metric_threshold_overridden()
    {
        if (await JobsClickHouseTests.standIn.Value is not null || await AiClientAsync() is not var (server, client, _)) return;
        await AddLicenceAsync(server);
        // three orders of 1, 2 and 3 hours: the median cycle time is 2 hours
        var csv = "case,activity,timestamp\nK1,Принять,2026-03-02 09:00:00\nK1,Отгрузить,2026-03-02 10:00:00\nK2,Принять,2026-03-03 09:00:00\nK2,Отгрузить,2026-03-03 11:00:00\nK3,Принять,2026-03-04 09:00:00\nK3,Отгрузить,2026-03-04 12:00:00\n";
        var form = new MultipartFormDataContent { { new StringContent("Заказы K6"), "name" }, { new StringContent("365"), "defaultWindowDays" }, { new StringContent("WindowEnd"), "mapVersionPolicy" },
            { new StringContent("""{"caseIdColumn":"case","activityColumn":"activity","timestampColumn":"timestamp"}"""), "mappingJson" } };
        form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(csv)) { Headers = { ContentType = new("text/csv") } }, "file", "k6.csv");
        await Json(await client.PostAsync("api/v1/business-processes/with-log", form));

        // the discovery that the ingestion starts writes the analysis snapshot that the thresholds are calibrated from
        var url = "api/v0/ai/memory/processes/" + Uri.EscapeDataString("Заказы K6");
        var read = await client.GetAsync(url);
        for (var i = 0; i < 120 && read.StatusCode == HttpStatusCode.NotFound; i++, await Task.Delay(500)) read = await client.GetAsync(url);
        JsonElement Threshold(JsonElement knowledge) => knowledge.GetProperty("thresholds").EnumerateArray().Single(t => t.GetProperty("metricName").GetString() == "median_cycle_time");
        Assert.Equal(2, Threshold(await Json(read)).GetProperty("median").GetDouble());
        Assert.Contains((await Json(await client.GetAsync("api/v0/ai/memory/processes"))).EnumerateArray(), p => p.GetProperty("processName").GetString() == "Заказы K6");

        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync(url + "/thresholds/median_cycle_time", new { warningBound = 4, criticalBound = 8, reason = "срок по договору" })).StatusCode);
        var overridden = Threshold(await Json(await client.GetAsync(url))).GetProperty("userOverride");
        Assert.Equal((4, "срок по договору"), (overridden.GetProperty("warningBound").GetDouble(), overridden.GetProperty("reason").GetString()));
    }

    [Fact]
    public async Task A_threshold_of_a_process_never_analysed_is_not_kept()
    {
        if (await AiClientAsync() is not var (_, client, _)) return;
        var url = "api/v0/ai/memory/processes/" + Uri.EscapeDataString("Нет такого процесса");
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync(url + "/thresholds/median_cycle_time", new { warningBound = 4, criticalBound = 8, reason = "?" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
    }
}
