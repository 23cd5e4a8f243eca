using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Hangfire.States;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>Process maps and their configuration through requests to the started server.</summary>
[Collection("Server")]
public class JobsMapsTests
{
    static readonly Lazy<Task<HttpClient?>> admin = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        var client = await server.AdminClientAsync(PMLicenseTypes.Pro, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        // drafts are published directly: approval off, as its settings row ships (another class may have switched it on)
        await Json(await client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["agreement"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "false" } } }
        }));
        return client;
    });

    static async Task<(Guid mapId, Guid branchId)> NewMapAsync(HttpClient client, string title)
    {
        var map = await Json(await client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 1 }));
        return (map.GetProperty("mapId").GetGuid(), map.GetProperty("branchId").GetGuid());
    }

    /// <summary>Reads until the projection worker has written what <paramref name="done"/> looks for.</summary>
    static async Task<JsonElement> PollAsync(HttpClient client, string url, Func<JsonElement, bool> done)
    {
        JsonElement last = default;
        for (var i = 0; i < 50; i++, await Task.Delay(100))
            if (await client.GetAsync(url) is { IsSuccessStatusCode: true } r && done(last = await Json(r))) return last;
        return last;
    }

    [Fact]
    public async Task Map_created_renamed_deleted_restored_keeps_its_new_title()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId) = await NewMapAsync(client, "Приём заказа");
        await Json(await client.PatchAsJsonAsync($"api/v0/maps/{mapId}/title", new { title = "Приём и отгрузка заказа" }));
        await Json(await client.DeleteAsync($"api/v0/maps/{mapId}"));
        await Json(await client.PutAsync($"api/v0/maps/{mapId}/restore", null));
        var canvas = await PollAsync(client, $"api/v0/query/maps/{mapId}/branches/{branchId}/canvas", c => c.GetProperty("title").GetString() == "Приём и отгрузка заказа");
        Assert.Equal("Приём и отгрузка заказа", canvas.GetProperty("title").GetString());
    }

    [Fact]
    public async Task A_map_with_an_empty_title_is_refused()
    {
        if (await admin.Value is not { } client) return;
        var response = await client.PostAsJsonAsync("api/v0/maps", new { title = "", notation = "bpmn", level = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Title", await response.Content.ReadAsStringAsync());
    }

    internal static object Node(Guid id, string label, int x) => new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = id, x, y = 0, width = 120, height = 60, type = "task", label };

    internal static HubConnection Hub(HttpClient client) => new HubConnectionBuilder()
        .WithUrl(new Uri(client.BaseAddress!, "actionhub"), o => o.AccessTokenProvider = () => Task.FromResult(client.DefaultRequestHeaders.Authorization?.Parameter)).Build();

    /// <summary>A new map whose draft branch got two tasks and a connector between them through track commands.</summary>
    static async Task<(Guid mapId, Guid branchId, Guid first, Guid second, Guid connector)> DrawnMapAsync(HttpClient client, string title)
    {
        var (mapId, branchId) = await NewMapAsync(client, title);
        var (first, second, connector) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var tracked = await Json(await client.PostAsJsonAsync($"api/v0/maps/{mapId}/branches/{branchId}/track", new object[]
        {
            Node(first, "Принять заказ", 0), Node(second, "Отгрузить", 300),
            new { commandType = "addConnector", actionId = Guid.NewGuid(), connectorId = connector, fromNodeId = first, toNodeId = second, type = 0,
                  sourceAnchor = new { relX = 1, relY = 0.5 }, targetAnchor = new { relX = 0, relY = 0.5 }, label = "заказ" }
        }));
        Assert.True(tracked.GetProperty("isAllCommandsSucceeded").GetBoolean());
        return (mapId, branchId, first, second, connector);
    }

    [Fact]
    public async Task Tracked_nodes_and_connector_are_on_the_canvas_and_auto_layout_places_them()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId, first, second, connector) = await DrawnMapAsync(client, "Отгрузка");
        var canvas = await PollAsync(client, $"api/v0/query/maps/{mapId}/branches/{branchId}/canvas", c => c.GetProperty("connectors").GetArrayLength() == 1);
        Assert.Equal(["Отгрузить", "Принять заказ"], canvas.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("data").GetProperty("label").GetString()).Order());
        var edge = canvas.GetProperty("connectors")[0];
        Assert.Equal(connector, edge.GetProperty("id").GetGuid());
        Assert.Equal(first, edge.GetProperty("source").GetGuid());
        Assert.Equal(second, edge.GetProperty("target").GetGuid());

        var layout = await Json(await client.PostAsJsonAsync("api/v0/auto-layout/apply", new
        {
            notation = "bpmn",
            steps = new[] { new { id = first.ToString(), name = "Принять заказ", type = "task" }, new { id = second.ToString(), name = "Отгрузить", type = "task" } },
            connections = new[] { new { id = connector.ToString(), fromStepId = first.ToString(), toStepId = second.ToString() } }
        }));
        // the layout places the tasks in their flow's order (framed by the start and end events it adds)
        var x = layout.GetProperty("map").GetProperty("nodes").EnumerateArray().Where(n => n.GetProperty("type").GetString() == "task")
            .ToDictionary(n => n.GetProperty("data").GetProperty("label").GetString()!, n => n.GetProperty("position").GetProperty("x").GetDouble());
        Assert.True(x["Принять заказ"] < x["Отгрузить"]);
    }

    [Fact]
    public async Task A_node_holding_another_map_is_added_and_removed()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId) = await NewMapAsync(client, "Складской учёт");
        var (childId, _) = await NewMapAsync(client, "Приёмка товара");
        var node = Guid.NewGuid();
        var track = $"api/v0/maps/{mapId}/branches/{branchId}/track";
        var added = await Json(await client.PostAsJsonAsync(track, new object[]
        {
            new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = node, x = 0, y = 0, width = 120, height = 60, type = "task", label = "Приёмка", nestedMapId = childId }
        }));
        Assert.True(added.GetProperty("isAllCommandsSucceeded").GetBoolean());
        var removed = await Json(await client.PostAsJsonAsync(track, new object[] { new { commandType = "removeNode", actionId = Guid.NewGuid(), nodeId = node } }));
        Assert.True(removed.GetProperty("isAllCommandsSucceeded").GetBoolean());
    }

    [Fact]
    public async Task Two_clients_on_a_maps_presence_see_each_other_and_a_cursor_update()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId) = await NewMapAsync(client, "Совместная правка");
        var profile = await Json(await client.GetAsync("api/v0/profile"));
        await using var first = Hub(client);
        await using var second = Hub(client);
        var (initialized, updated) = (new TaskCompletionSource<JsonElement>(), new TaskCompletionSource<JsonElement>());
        second.On<JsonElement>("onPresenceInitialized", e => initialized.TrySetResult(e));
        second.On<JsonElement>("onPresenceUpdated", e => updated.TrySetResult(e));
        await first.StartAsync();
        await second.StartAsync();
        await first.InvokeAsync("JoinMapPresence", mapId, branchId);
        await second.InvokeAsync("JoinMapPresence", mapId, branchId);

        var seen = (await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10))).EnumerateArray().Single(p => p.GetProperty("connectionId").GetString() == first.ConnectionId);
        Assert.Equal(profile.GetProperty("displayName").GetString() is { Length: > 0 } name ? name : "admin", seen.GetProperty("userName").GetString());
        Assert.Matches(@"^hsl\(\d+, 70%, 50%\)$", seen.GetProperty("userColor").GetString());
        await first.InvokeAsync("UpdatePresence", mapId, branchId, new { cursor = new { x = 120.5, y = 40 } });
        var cursor = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((first.ConnectionId, 120.5), (cursor.GetProperty("connectionId").GetString(), cursor.GetProperty("cursor").GetProperty("x").GetDouble()));

        // A map id that no map has is joined as any other (the access check lets the admin in): the caller is alone there.
        var alone = new TaskCompletionSource<JsonElement>();
        first.On<JsonElement>("onPresenceInitialized", e => alone.TrySetResult(e));
        await first.InvokeAsync("JoinMapPresence", Guid.NewGuid(), Guid.NewGuid());
        Assert.Equal([first.ConnectionId], (await alone.Task.WaitAsync(TimeSpan.FromSeconds(10))).EnumerateArray().Select(p => p.GetProperty("connectionId").GetString()));

        // The first client disconnects: the second is told it left.
        var removed = new TaskCompletionSource<string>();
        second.On<string>("onPresenceRemoved", id => removed.TrySetResult(id));
        var firstId = first.ConnectionId;
        await first.StopAsync();
        Assert.Equal(firstId, await removed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(HubConnectionState.Connected, second.State);
    }

    [Fact]
    public async Task Nodes_added_on_a_maps_presence_reach_its_history_once_the_client_left_and_the_sweep_ran()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId) = await NewMapAsync(client, "Сверка остатков");
        await using var hub = Hub(client);
        await hub.StartAsync();
        await hub.InvokeAsync("JoinMapPresence", mapId, branchId);
        Assert.True((await Json(client.PostAsJsonAsync($"api/v0/maps/{mapId}/branches/{branchId}/track",
            new[] { Node(Guid.NewGuid(), "Снять остатки", 0), Node(Guid.NewGuid(), "Сверить с учётом", 300) }))).GetProperty("isAllCommandsSucceeded").GetBoolean());
        async Task<IEnumerable<string?>> AddedAsync()
        {
            // the minutely sweep run now, as the Hangfire dashboard's "trigger now", and waited for
            var storage = (await ServerFixture.Shared)!.Services.GetRequiredService<JobStorage>();
            var job = new RecurringJobManager(storage).TriggerJob("CompactionService.CompactInactiveAggregates");
            using var connection = storage.GetConnection();
            for (var i = 0; i < 50 && connection.GetStateData(job)?.Name != SucceededState.StateName; i++) await Task.Delay(200);
            return (await Json(client.GetAsync($"api/v0/map/{mapId}/activity-history/{DateTime.UtcNow:yyyy-MM-dd}"))).EnumerateArray()
                .Select(e => e.GetProperty("eventData").TryGetProperty("nodeLabel", out var label) ? label.GetString() : null).OfType<string>().Order();
        }
        // while the client is present the sweep leaves the buffer alone: only the map's creation is in the history
        Assert.Empty(await AddedAsync());
        await hub.InvokeAsync("LeaveMapPresence", mapId, branchId);
        Assert.Equal(["Сверить с учётом", "Снять остатки"], await AddedAsync());
    }

    [Fact]
    public async Task Canvas_node_properties_versions_and_daily_changes_show_the_edit()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId, first, _, _) = await DrawnMapAsync(client, "Склад");
        var canvas = await PollAsync(client, $"api/v0/query/maps/{mapId}/branches/{branchId}/canvas", c => c.GetProperty("nodes").GetArrayLength() == 2);
        Assert.Equal(2, canvas.GetProperty("nodes").GetArrayLength());
        var properties = await Json(await client.GetAsync($"api/v0/query/maps/{mapId}/branches/{branchId}/nodes/{first}/properties"));
        Assert.Equal("Принять заказ", properties.GetProperty("name").GetString());
        var version = Assert.Single((await Json(await client.GetAsync($"api/v0/query/maps/{mapId}/versions"))).EnumerateArray());
        Assert.Equal(branchId, version.GetProperty("branchId").GetGuid());
        Assert.False(version.GetProperty("isPublished").GetBoolean());
        // the map's creation and the three commands are the day's changes
        var day = Assert.Single((await Json(await client.GetAsync($"api/v0/map/{mapId}/daily-change-summary"))).EnumerateObject());
        Assert.True(day.Value.GetInt32() >= 4, day.ToString());
    }

    [Fact]
    public async Task Level_created_is_listed_its_usage_names_its_map_and_while_in_use_it_is_not_deleted()
    {
        if (await admin.Value is not { } client) return;
        var count = (await Json(await client.GetAsync("api/v0/level/levels"))).GetInt32();
        var id = (await Json(await client.PostAsJsonAsync("api/v0/level", new { enabledNotationIds = Array.Empty<int>(), name = "Операции склада" }))).GetInt32();
        var level = (await Json(await client.GetAsync("api/v0/map-configuration/levels"))).EnumerateArray().Single(l => l.GetProperty("id").GetInt32() == id);
        Assert.Equal("Операции склада", level.GetProperty("name").GetString());
        var number = level.GetProperty("levelNumber").GetInt32();
        Assert.Equal(count + 1, (await Json(await client.GetAsync("api/v0/level/levels"))).GetInt32());
        Assert.Empty((await Json(await client.GetAsync($"api/v0/level/{id}/usage"))).EnumerateArray());

        var map = await Json(await client.PostAsJsonAsync("api/v0/maps", new { title = "Приёмка на складе", notation = "bpmn", level = number }));
        var usage = Assert.Single((await Json(await client.GetAsync($"api/v0/level/{id}/usage"))).EnumerateArray());
        Assert.Equal(map.GetProperty("mapId").GetGuid(), usage.GetProperty("id").GetGuid());
        Assert.Equal("Приёмка на складе", usage.GetProperty("title").GetString());

        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.DeleteAsync($"api/v0/level/{id}")).StatusCode);
        Assert.Contains((await Json(await client.GetAsync("api/v0/map-configuration/levels"))).EnumerateArray(), l => l.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task A_level_with_a_blank_name_is_refused()
    {
        if (await admin.Value is not { } client) return;
        var count = (await Json(await client.GetAsync("api/v0/level/levels"))).GetInt32();
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsJsonAsync("api/v0/level", new { enabledNotationIds = Array.Empty<int>(), name = "  " })).StatusCode);
        Assert.Equal(count, (await Json(await client.GetAsync("api/v0/level/levels"))).GetInt32());
    }

    [Fact]
    public async Task Tree_nests_a_map_under_its_space_before_and_after_a_rebuild_dashboard_shows_the_space_favourite_listed()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, _) = await NewMapAsync(client, "Пространство логистики");
        // a map made in the space goes under it in the tree
        var child = (await Json(await client.PostAsJsonAsync("api/v0/maps", new { title = "Доставка", notation = "bpmn", level = 2, parentMapId = mapId }))).GetProperty("mapId").GetGuid();
        JsonElement Space(JsonElement tree) => tree.EnumerateArray().SingleOrDefault(n => n.GetProperty("mapId").GetGuid() == mapId);
        bool Nested(JsonElement tree) => Space(tree) is { ValueKind: JsonValueKind.Object } s && s.GetProperty("children").EnumerateArray().Any(c => c.GetProperty("mapId").GetGuid() == child);
        Assert.True(Nested(await PollAsync(client, "api/v0/Tree/hierarchical", Nested)));
        // the rebuild materializes the tree anew from the maps and their links
        await Json(await client.PostAsync("api/v0/Tree/materialize/rebuild", null));
        var tree = await Json(await client.GetAsync("api/v0/Tree/hierarchical"));
        Assert.Equal("Пространство логистики", Space(tree).GetProperty("title").GetString());
        Assert.True(Nested(tree));
        // a level-1 map is a space on the home dashboard
        var space = (await Json(await client.GetAsync("api/v0/home/dashboard"))).GetProperty("spaces").EnumerateArray().Single(n => n.GetProperty("id").GetGuid() == mapId);
        Assert.Equal("Пространство логистики", space.GetProperty("name").GetString());
        await Json(await client.PostAsync($"api/v0/favorites/maps/{mapId}", null));
        var favourite = (await Json(await client.GetAsync("api/v0/favorites/maps"))).EnumerateArray().Single(f => f.GetProperty("id").GetGuid() == mapId);
        Assert.True(favourite.GetProperty("isSpace").GetBoolean());
    }

    [Fact]
    public async Task Draft_published_forked_and_a_draft_discarded_as_the_overview_shows()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, d1, _, _, _) = await DrawnMapAsync(client, "Возвраты");
        var branches = $"api/v0/maps/{mapId}/branches";
        // the overview's drafts and published versions, by branch
        async Task<string> Overview()
        {
            var o = await Json(await client.GetAsync($"{branches}/overview"));
            string Ids(string list) => string.Join(",", o.GetProperty(list).EnumerateArray().Select(d => d.GetProperty("branchId").GetGuid()));
            return Ids("drafts") + "|" + Ids("publishedVersions");
        }
        Assert.Equal($"{d1}|", await Overview());

        // the published draft is version 1, and a new draft follows it
        var published = await Json(await client.PostAsync($"{branches}/{d1}/publish", null));
        Assert.Equal(1, published.GetProperty("newPublishedVersionNumber").GetInt32());
        var d2 = published.GetProperty("newDraftBranchId").GetGuid();
        Assert.Equal($"{d2}|{d1}", await Overview());

        // a fork of the published version takes the place of the open draft
        Assert.Equal(d1, (await Json(await client.PostAsync($"{branches}/{d1}/fork/prepare", null))).GetProperty("parentBranchId").GetGuid());
        var d3 = (await Json(await client.PostAsync($"{branches}/{d1}/fork/confirm", null))).GetProperty("branchId").GetGuid();
        Assert.Equal($"{d3}|{d1}", await Overview());

        await Json(await client.DeleteAsync($"{branches}/{d3}"));
        Assert.Equal($"|{d1}", await Overview());
    }

    [Fact]
    public async Task A_published_branch_is_not_published_again()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, d1) = await NewMapAsync(client, "Рекламации");
        await Json(await client.PostAsync($"api/v0/maps/{mapId}/branches/{d1}/publish", null));
        var again = await client.PostAsync($"api/v0/maps/{mapId}/branches/{d1}/publish", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Contains("latest draft", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Branch_comment_added_and_resolved_node_chat_message_sent_both_read_back()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId, first, _, _) = await DrawnMapAsync(client, "Претензии");
        var comments = $"api/v0/maps/{mapId}/branches/{branchId}/comments";
        var comment = await Json(await client.PostAsJsonAsync(comments, new { text = "Кто принимает заказ?", linkedElements = new[] { new { elementId = first, elementType = 0 } } }));
        var id = comment.GetProperty("id").GetGuid();
        await Json(await client.PatchAsJsonAsync($"{comments}/{id}/resolve", new { isResolved = true }));
        var read = (await Json(await client.GetAsync(comments))).EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == id);
        Assert.Equal("Кто принимает заказ?", read.GetProperty("text").GetString());
        Assert.True(read.GetProperty("isResolved").GetBoolean(), read.ToString());

        await Json(await client.PostAsJsonAsync("api/v0/send-chat-by-process", new { text = "Менеджер по продажам", processId = first, processVersion = 1 }));
        var chat = await Json(await client.GetAsync($"api/v0/get-chat-by-process?nodeId={first}&version=1"));
        Assert.Contains("Менеджер по продажам", chat.ToString());
    }

    [Fact]
    public async Task An_edited_comment_comes_back_with_its_reply()
    {
        if (await admin.Value is not { } client) return;
        var (mapId, branchId) = await NewMapAsync(client, "Возвраты");
        var comments = $"api/v0/maps/{mapId}/branches/{branchId}/comments";
        var id = (await Json(await client.PostAsJsonAsync(comments, new { text = "Кто оформляет возврат?", linkedElements = Array.Empty<object>() }))).GetProperty("id").GetGuid();
        await Json(await client.PostAsJsonAsync(comments, new { text = "Склад", linkedElements = Array.Empty<object>(), parentCommentId = id }));
        var edited = await Json(await client.PutAsJsonAsync($"{comments}/{id}", new { text = "Кто оформляет возврат товара?" }));
        Assert.Equal("Склад", edited.GetProperty("replies").EnumerateArray().Single().GetProperty("text").GetString());
    }

    [Fact]
    public async Task An_empty_chat_message_is_refused()
    {
        if (await admin.Value is not { } client) return;
        var node = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v0/send-chat-by-process", new { text = "", processId = node, processVersion = 1 })).StatusCode);
        Assert.Equal(0, (await Json(await client.GetAsync($"api/v0/get-chat-by-process?nodeId={node}&version=1"))).GetArrayLength());
    }

    [Fact]
    public async Task Notations_listed_with_elements_an_element_restyled_a_notation_enabled_on_a_level()
    {
        if (await admin.Value is not { } client) return;
        var bpmnId = (await Json(await client.GetAsync("api/v0/notations/get-with-elements"))).EnumerateArray()
            .Single(n => n.GetProperty("name").GetString() == "BPMN" && n.GetProperty("elements").EnumerateArray().Any(e => e.GetProperty("name").GetString() == "task")).GetProperty("id").GetInt32();
        var bpmn = $"api/v0/map-configuration/notations/{bpmnId}";
        JsonElement Task(JsonElement notation) => notation.GetProperty("elements").EnumerateArray().Single(e => e.GetProperty("name").GetString() == "task");
        var notation = await Json(await client.GetAsync(bpmn));
        var style = Task(notation).GetProperty("styles");
        await Json(await client.PostAsJsonAsync("api/v0/notation-elements/save-notation-element-style", new
        {
            id = style.GetProperty("id").GetGuid(), width = 180, height = 90, textColor = "#202020", fillColor = "#fff3d6", borderColor = "#c08000",
            borderType = "solid", borderDashed = true, fontSize = 12, fontBold = true, fontItalic = false, fontUnderline = false, fontStrikethrough = false
        }));
        // a level that BPMN is not enabled on gets it among its notations
        var levels = notation.GetProperty("enabledLevelIds").EnumerateArray().Select(l => l.GetInt32()).ToList();
        var level = (await Json(await client.GetAsync("api/v0/map-configuration/levels"))).EnumerateArray().First(l => l.GetProperty("id").GetInt32() > 0 && !levels.Contains(l.GetProperty("id").GetInt32()));
        var id = level.GetProperty("id").GetInt32();
        await Json(await client.PutAsJsonAsync($"api/v0/level/{id}", new { enabledNotationIds = level.GetProperty("enabledNotationIds").EnumerateArray().Select(n => n.GetInt32()).Append(bpmnId) }));

        notation = await Json(await client.GetAsync(bpmn));
        style = Task(notation).GetProperty("styles");
        Assert.Equal((180, "#fff3d6", true), (style.GetProperty("width").GetInt32(), style.GetProperty("fillColor").GetString(), style.GetProperty("borderDashed").GetBoolean()));
        Assert.Contains(id, notation.GetProperty("enabledLevelIds").EnumerateArray().Select(l => l.GetInt32()));
    }

    [Fact]
    public async Task A_level_id_that_is_no_level_of_the_notation_is_refused()
    {
        if (await admin.Value is not { } client) return;
        var response = await client.PutAsJsonAsync("api/v0/notations/1/enabled-levels", new[] { 999999 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("999999", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_level_left_out_of_the_enabled_levels_is_no_longer_enabled_on_the_notation()
    {
        if (await admin.Value is not { } client) return;
        var id = (await Json(await client.PostAsJsonAsync("api/v0/level", new { enabledNotationIds = new[] { 1 }, name = "Отключаемый" }))).GetInt32();
        List<int> Enabled(JsonElement notation) => notation.GetProperty("enabledLevelIds").EnumerateArray().Select(l => l.GetInt32()).ToList();
        var levels = Enabled(await Json(await client.GetAsync("api/v0/map-configuration/notations/1")));
        Assert.Contains(id, levels);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("api/v0/notations/1/enabled-levels", levels.Where(l => l != id))).StatusCode);
        Assert.Equal(levels.Where(l => l != id).Order(), Enabled(await Json(await client.GetAsync("api/v0/map-configuration/notations/1"))).Order());
    }

    [Fact]
    public async Task A_notation_update_stores_its_rules_flag()
    {
        if (await admin.Value is not { } client) return;
        var rules = (await Json(await client.GetAsync("api/v0/map-configuration/notations/1"))).GetProperty("isRulesActive").GetBoolean();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("api/v0/notations/update-notation/1", new { isActive = true, isRulesActive = !rules })).StatusCode);
        Assert.Equal(!rules, (await Json(await client.GetAsync("api/v0/map-configuration/notations/1"))).GetProperty("isRulesActive").GetBoolean());
        await client.PutAsJsonAsync("api/v0/notations/update-notation/1", new { isActive = true, isRulesActive = rules });
    }

    [Fact]
    public async Task Display_settings_read_canvas_property_settings_changed_and_read_back_rules_read()
    {
        if (await admin.Value is not { } client) return;
        var display = await Json(await client.GetAsync("api/v0/map-configuration/display-settings"));
        Assert.Contains("\"task\"", display.ToString());
        await Json(await client.PutAsJsonAsync("api/v0/map-configuration/canvas-property-settings", new
        {
            notationId = 2, levelNumber = 3, isEnabled = true, isShowProperties = true, position = "bottom", banCustomSettings = true, properties = Array.Empty<object>()
        }));
        var saved = (await Json(await client.GetAsync("api/v0/map-configuration/canvas-property-settings"))).EnumerateArray()
            .Single(c => c.TryGetProperty("notationId", out var n) && n.GetInt32() == 2 && c.TryGetProperty("levelNumber", out var l) && l.GetInt32() == 3);
        Assert.Equal(("bottom", true, true), (saved.GetProperty("position").GetString(), saved.GetProperty("isEnabled").GetBoolean(), saved.GetProperty("banCustomSettings").GetBoolean()));
        var rules = await Json(await client.GetAsync("api/v0/map-configuration/map-configuration-rules"));
        Assert.NotEqual(0, rules.GetProperty("connectionRules").EnumerateObject().Count());
    }

    [Fact]
    public async Task Canvas_property_settings_for_a_level_number_that_is_no_level_are_refused()
    {
        if (await admin.Value is not { } client) return;
        var response = await client.PutAsJsonAsync("api/v0/map-configuration/canvas-property-settings", new
        {
            notationId = 2, levelNumber = 999999, isEnabled = true, isShowProperties = true, position = "top", banCustomSettings = false, properties = Array.Empty<object>()
        });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Template_created_in_a_group_groups_reordered_cascade_values_types_and_resources_listed()
    {
        if (await admin.Value is not { } client) return;
        var text = (await Json(await client.GetAsync("api/v0/types/get-all"))).EnumerateArray().First(t => t.GetProperty("dataType").GetString() == "string").GetProperty("id").GetInt32();
        async Task<Guid> Group(string title) => (await Json(await client.PostAsJsonAsync("api/v0/property-templates/group", new { title }))).GetGuid();
        async Task<int> Template(string name, Guid group)
        {
            var created = await client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name, displayName = name, typeId = text, propertyTemplateGroupId = group, isRequired = false });
            return (await Json(created)).GetProperty("id").GetInt32();
        }
        var (stock, routes) = (await Group("Склад"), await Group("Маршруты"));
        var (carrier, term) = (await Template("Перевозчик", stock), await Template("Срок доставки", routes));
        Assert.Equal("Перевозчик", (await Json(await client.GetAsync($"api/v0/property-templates/get-template?id={carrier}"))).GetProperty("name").GetString());

        // the routes group first, with the carrier moved into it after the term
        await Json(await client.PutAsJsonAsync("api/v0/property-templates/group-order", new object[]
        {
            new { id = routes, orderedPropertyTemplateIds = new[] { term, carrier } }, new { id = stock, orderedPropertyTemplateIds = Array.Empty<int>() }
        }));
        var groups = (await Json(await client.GetAsync("api/v0/property-templates/group"))).EnumerateArray().Where(g => g.GetProperty("id").GetGuid() == stock || g.GetProperty("id").GetGuid() == routes).ToList();
        Assert.Equal([routes, stock], groups.Select(g => g.GetProperty("id").GetGuid()));
        Assert.Equal([term, carrier], groups[0].GetProperty("propertyTemplateIds").EnumerateArray().Select(i => i.GetInt32()));

        var (mapId, _) = await NewMapAsync(client, "Склад и доставка");
        Assert.Equal(JsonValueKind.Array, (await Json(await client.GetAsync($"api/v0/properties/{mapId}/cascade-values"))).ValueKind);
        Assert.Contains((await Json(await client.GetAsync("api/v0/resources/get-types"))).EnumerateArray(), r => r.GetProperty("value").GetString() == "PropertyTemplate");
    }

    [Fact]
    public async Task A_group_named_as_the_target_of_its_own_templates_is_not_deleted()
    {
        if (await admin.Value is not { } client) return;
        var text = (await Json(await client.GetAsync("api/v0/types/get-all"))).EnumerateArray().First(t => t.GetProperty("dataType").GetString() == "string").GetProperty("id").GetInt32();
        var group = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/group", new { title = "Тара" }))).GetGuid();
        var template = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name = "Вес тары", displayName = "Вес тары", typeId = text, propertyTemplateGroupId = group, isRequired = false }))).GetProperty("id").GetInt32();
        var deleted = await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"api/v0/property-templates/group/{group}") { Content = JsonContent.Create(new { templatesMoveToGroupId = group }) });
        Assert.Equal(HttpStatusCode.NotFound, deleted.StatusCode);
        Assert.Equal("Вес тары", (await Json(await client.GetAsync($"api/v0/property-templates/get-template?id={template}"))).GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_node_and_a_connector_are_added_with_their_inline_properties()
    {
        if (await admin.Value is not { } client) return;
        var text = (await Json(await client.GetAsync("api/v0/types/get-all"))).EnumerateArray().First(t => t.GetProperty("dataType").GetString() == "string").GetProperty("id").GetInt32();
        var group = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/group", new { title = "Сроки" }))).GetGuid();
        var template = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name = "Срок", displayName = "Срок", typeId = text, propertyTemplateGroupId = group, isRequired = false }))).GetProperty("id").GetInt32();
        var (mapId, branchId) = await NewMapAsync(client, "Сроки поставки");
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        var track = $"api/v0/maps/{mapId}/branches/{branchId}/track";
        var properties = new[] { new { propertyId = Guid.NewGuid(), propertyTemplateId = template, value = "2 дня" } };
        var node = await Json(await client.PostAsJsonAsync(track, new object[]
        {
            new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = first, x = 0, y = 0, width = 120, height = 60, type = "task", label = "Заказать", properties }
        }));
        Assert.True(node.GetProperty("isAllCommandsSucceeded").GetBoolean());
        // the node's property is in the map's history as the node is
        Assert.Contains((await Json(client.GetAsync($"api/v0/map/{mapId}/activity-history/{DateTime.UtcNow:yyyy-MM-dd}"))).EnumerateArray(),
            e => e.GetProperty("eventData").GetProperty("eventSubject").GetString() == "NodeProperty");
        var connector = await Json(await client.PostAsJsonAsync(track, new object[]
        {
            Node(second, "Получить", 300),
            new { commandType = "addConnector", actionId = Guid.NewGuid(), connectorId = Guid.NewGuid(), fromNodeId = first, toNodeId = second, type = 0,
                  sourceAnchor = new { relX = 1, relY = 0.5 }, targetAnchor = new { relX = 0, relY = 0.5 }, properties }
        }));
        Assert.True(connector.GetProperty("isAllCommandsSucceeded").GetBoolean());
    }

    [Fact]
    public async Task Registry_lists_a_space_maps_with_columns_and_bp_properties()
    {
        if (await admin.Value is not { } client) return;
        var (space, _) = await NewMapAsync(client, "Реестр закупок");
        var child = (await Json(await client.PostAsJsonAsync("api/v0/maps", new { title = "Закупка сырья", notation = "bpmn", level = 2, parentMapId = space }))).GetProperty("mapId").GetGuid();
        // the registry reads the tree, which the projection worker fills
        JsonElement item = default;
        for (var i = 0; i < 50 && item.ValueKind != JsonValueKind.Object; i++, await Task.Delay(100))
            item = (await Json(await client.PostAsJsonAsync("api/v0/business-process-registry/items", new { spaceId = space, level = 2 }))).GetProperty("data").EnumerateArray().SingleOrDefault();
        Assert.Equal(child, item.GetProperty("mapId").GetGuid());
        Assert.Equal("Закупка сырья", item.GetProperty("process_name").GetString());
        Assert.Contains((await Json(await client.GetAsync("api/v0/business-process-registry/columns"))).EnumerateArray(), c => c.GetProperty("name").GetString() == "process_name");
        Assert.Contains((await Json(await client.GetAsync("api/v0/business-process/get-bp-props"))).EnumerateArray(), c => c.GetProperty("name").GetString() == "process_number");
    }

    [Fact]
    public async Task Registry_items_without_a_space_are_refused()
    {
        if (await admin.Value is not { } client) return;
        var response = await client.PostAsJsonAsync("api/v0/business-process-registry/items", new { spaceId = Guid.Empty, level = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("SpaceId is required", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Matrix_over_two_maps_elements_places_each_element_under_its_performer()
    {
        if (await admin.Value is not { } client) return;
        // a text property "Исполнитель" of BPMN tasks on level 2
        var group = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/group", new { title = "Ответственность" }))).GetGuid();
        var text = (await Json(await client.GetAsync("api/v0/types/get-all"))).EnumerateArray().First(t => t.GetProperty("dataType").GetString() == "string").GetProperty("id").GetInt32();
        var performer = (await Json(await client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name = "performer", displayName = "Исполнитель", typeId = text, propertyTemplateGroupId = group, isRequired = false }))).GetProperty("id").GetInt32();
        var level = (await Json(await client.GetAsync("api/v0/map-configuration/levels"))).EnumerateArray().First(l => l.GetProperty("levelNumber").GetInt32() == 2).GetProperty("id").GetInt32();
        var task = (await Json(await client.GetAsync("api/v0/notations/get-with-elements"))).EnumerateArray().SelectMany(n => n.GetProperty("elements").EnumerateArray()).First(e => e.GetProperty("name").GetString() == "task").GetProperty("id").GetInt32();
        await Json(await client.PutAsJsonAsync("api/v0/notation-elements/property-template/binding", new[] { new { notationElementId = task, levelBindings = new[] { new { levelId = level, bindTemplateIds = new[] { performer }, unbindTemplateIds = Array.Empty<int>() } } } }));

        async Task<Guid> MapAsync(string title, params (string label, string who)[] tasks)
        {
            var map = await Json(await client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 2 }));
            var (mapId, branchId) = (map.GetProperty("mapId").GetGuid(), map.GetProperty("branchId").GetGuid());
            await Json(await client.PostAsJsonAsync($"api/v0/maps/{mapId}/branches/{branchId}/track", tasks.Select((t, i) => (id: Guid.NewGuid(), t, i)).SelectMany(n => new object[]
            {
                new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = n.id, x = n.i * 200, y = 0, width = 120, height = 60, type = "task", label = n.t.label },
                new { commandType = "updatePropertyValueOnNode", actionId = Guid.NewGuid(), nodeId = n.id, propertyId = Guid.Empty, propertyTemplateId = performer, value = n.t.who,
                      additionalValue = (string?)null, fileEntities = Array.Empty<object>(), catalogRowValues = Array.Empty<object>(), orgStructValues = Array.Empty<object>() }
            }).ToArray()));
            return mapId;
        }
        var sales = await MapAsync("Продажи", ("Принять заказ", "Менеджер"), ("Выставить счёт", "Бухгалтер"));
        var stock = await MapAsync("Склад", ("Отгрузить", "Кладовщик"));

        var matrix = await Json(await client.PostAsJsonAsync("api/v0/matrix/create", new { name = "Исполнители", column = new { propertyTemplateId = performer }, cell = new { systemProperty = 1 } }));
        var id = matrix.GetProperty("id").GetGuid();
        async Task<string> Cells(Guid mapId) => string.Join(";", (await Json(await client.GetAsync($"api/v0/matrix/build/{id}?mapId={mapId}"))).GetProperty("cells").EnumerateArray()
            .Select(c => c.GetProperty("columnValue").GetString() + ":" + string.Join(",", c.GetProperty("blocks").EnumerateArray().Select(b => b.GetProperty("cellValue").GetString()))).Order());
        Assert.Equal("Бухгалтер:Выставить счёт;Менеджер:Принять заказ", await Cells(sales));
        Assert.Equal("Кладовщик:Отгрузить", await Cells(stock));
    }
}
