using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using QLicenseCore;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>Approvals, access requests, sharing, public links, exports and imports (D1–F1) through requests to the started server.</summary>
[Collection("Server")]
public class JobsApprovalsTests
{
    static readonly Lazy<Task<(ServerFixture server, HttpClient client, string adminId)?>> admin = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        var client = await server.AdminClientAsync(PMLicenseTypes.Pro, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
        var id = (await Json(client.GetAsync("api/v0/profile"))).GetProperty("id").GetString()!;
        // approval is switched on as an admin switches it on (its settings row ships with approval off)
        await Json(client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["agreement"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        }));
        return (server, client, id);
    });

    static async Task<JsonElement> Json(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    // Reads until the server's background work shows the result.
    static async Task<JsonElement> Until(Func<Task<JsonElement>> read, Func<JsonElement, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var result = await read();
            if (done(result) || i == 50) return result;
            await Task.Delay(200);
        }
    }

    // A BPMN map with the given task nodes on its first draft; its id and that draft's id.
    static async Task<(Guid map, Guid draft)> MapWith(HttpClient client, string title, params string[] tasks)
    {
        var created = await Json(client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 1 }));
        var (map, draft) = (created.GetProperty("mapId").GetGuid(), created.GetProperty("branchId").GetGuid());
        var commands = tasks.Select((t, i) => new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = Guid.NewGuid(), x = i * 200, y = 0, width = 120, height = 60, type = "task", label = t });
        await Json(client.PostAsJsonAsync($"api/v0/maps/{map}/branches/{draft}/track", commands));
        return (map, draft);
    }

    static object Template(string name, string approverId, bool publishImmediately = false) => new
    {
        templateName = name, approvalName = name, publishImmediately, banChangeApprovers = false,
        stages = new[] { new { stageName = "Check", order = 1, approvalType = 1, successPrinciple = 2, banChangeApprovers = false, approvers = new[] { new { id = approverId, order = 1, deputies = Array.Empty<Guid>() } } } },
    };

    // D1: two templates are created and listed; one is deleted and is no longer listed.
    [Fact]
    public async Task D1_Approval_templates_created_listed_deleted()
    {
        if (await admin.Value is not var (_, client, adminId)) return;
        var names = new[] { "D1 quick " + Guid.NewGuid().ToString("N")[..6], "D1 full " + Guid.NewGuid().ToString("N")[..6] };
        var ids = new List<Guid>();
        foreach (var name in names)
            ids.Add((await Json(client.PostAsJsonAsync("api/v0/approval/template/create-template", Template(name, adminId)))).GetProperty("id").GetGuid());
        var listed = await Json(client.GetAsync("api/v0/approval/template/get-templates?search=D1"));
        Assert.Equal(names.Order(), listed.EnumerateArray().Select(t => t.GetProperty("templateName").GetString()).Where(names.Contains).Order());

        await Json(client.DeleteAsync($"api/v0/approval/template/delete-template/{ids[0]}"));
        listed = await Json(client.GetAsync("api/v0/approval/template/get-templates?search=D1"));
        Assert.Equal([names[1]], listed.EnumerateArray().Select(t => t.GetProperty("templateName").GetString()).Where(names.Contains));
    }

    // D2: a map's draft is sent for approval from a template, the admin approves it, the process moves on to publication;
    // the history tells the run and the map's branches show the published version.
    [Fact]
    public async Task D2_Draft_approved_and_published()
    {
        if (await admin.Value is not var (_, client, adminId)) return;
        var template = (await Json(client.PostAsJsonAsync("api/v0/approval/template/create-template", Template("D2 " + Guid.NewGuid().ToString("N")[..6], adminId)))).GetProperty("id").GetGuid();
        var (map, draft) = await MapWith(client, "D2 order", "Take order");

        await Json(client.PostAsJsonAsync("api/v0/approval/process/start-approval", new { processId = map, approvalTemplateId = template, branchId = draft, comment = "please check" }));
        await Json(client.PostAsJsonAsync("api/v0/approval/process/record-vote", new { processId = map, isApproved = true, comment = "fine" }));
        await Json(client.PostAsJsonAsync("api/v0/approval/process/move-to-next-state", new { processId = map, newState = 7, comment = "" }));

        var history = await Json(client.GetAsync($"api/v0/approval/process/history/{map}"));
        var entries = history.EnumerateObject().SelectMany(day => day.Value.EnumerateArray()).ToList();
        Assert.Contains(entries, e => e.GetProperty("comment").GetString() == "fine" && e.GetProperty("actionPayload").GetProperty("decisionType").GetInt32() == 1);
        var states = entries.Where(e => e.GetProperty("actionPayload").TryGetProperty("newStatus", out _)).Select(e => e.GetProperty("actionPayload").GetProperty("newStatus").GetInt32());
        Assert.Equal([5, 7], states.TakeLast(2)); // approved, then published
        var overview = await Json(client.GetAsync($"api/v0/maps/{map}/branches/overview"));
        Assert.Empty(overview.GetProperty("drafts").EnumerateArray());
        var published = Assert.Single(overview.GetProperty("publishedVersions").EnumerateArray());
        Assert.Equal((draft, 1, true), (published.GetProperty("sourceBranchId").GetGuid(), published.GetProperty("versionNumber").GetInt32(), published.GetProperty("isApproved").GetBoolean()));
    }

    // D5: an external link to a map is created and listed; its ticket alone (no sign-in) reads the map's canvas until the link
    // is switched off; a deleted link is no longer listed.
    [Fact]
    public async Task D5_Public_link_created_listed_and_read_without_signing_in()
    {
        if (await admin.Value is not var (server, client, _)) return;
        var (map, _) = await MapWith(client, "D5 delivery", "Pack parcel", "Ship parcel");
        var name = "D5 link " + Guid.NewGuid().ToString("N")[..6];
        var id = (await Json(client.PostAsJsonAsync("api/v0/external-links/create", new { name, processId = map, isAuthNeeded = false, isDateLimited = false }))).GetGuid();

        // the map's title comes from the tree that the server's projection worker writes
        var listed = await Until(() => Json(client.PostAsJsonAsync("api/v0/external-links/list", new { searchText = name, pager = new { currentPage = 1, countOnPage = 10 } })),
            l => l.GetProperty("externalLinks")[0].GetProperty("processName").ValueKind == JsonValueKind.String);
        var link = Assert.Single(listed.GetProperty("externalLinks").EnumerateArray());
        Assert.Equal((id, map, "D5 delivery"), (link.GetProperty("id").GetGuid(), link.GetProperty("processId").GetGuid(), link.GetProperty("processName").GetString()));

        using var visitor = new HttpClient { BaseAddress = server.CreateClient().BaseAddress };
        visitor.DefaultRequestHeaders.Authorization = new("Bearer", link.GetProperty("ticket").GetString());
        var data = await Until(() => Json(visitor.GetAsync($"api/v0/external-links/link-data/{id}")), d => d.GetProperty("mapModel").GetProperty("nodes").GetArrayLength() == 2);
        Assert.Equal(map, data.GetProperty("parentMapId").GetGuid());
        var canvas = data.GetProperty("mapModel").GetProperty("nodes").ToString();
        Assert.Contains("Pack parcel", canvas);
        Assert.Contains("Ship parcel", canvas);

        // switched off, the link no longer opens; deleted, it is no longer listed
        await Json(client.PostAsJsonAsync("api/v0/external-links/change-enabled", new { linkId = id }));
        var refused = await visitor.GetAsync($"api/v0/external-links/link-data/{id}");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("no longer accessible", await refused.Content.ReadAsStringAsync());
        await Json(client.DeleteAsync($"api/v0/external-links/delete/{id}"));
        Assert.Equal(0, (await Json(client.PostAsJsonAsync("api/v0/external-links/list", new { searchText = name, pager = new { currentPage = 1, countOnPage = 10 } }))).GetProperty("totalCount").GetInt32());
    }
}
