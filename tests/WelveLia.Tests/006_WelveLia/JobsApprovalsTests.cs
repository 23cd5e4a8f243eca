using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>Approvals, access requests, sharing, public links, exports and imports through requests to the started server.</summary>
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

    // A second user (the built-in Basic role, licensed for editing), created through the users API and signed in once.
    static readonly Lazy<Task<(HttpClient client, string id, string name)>> second = new(async () =>
    {
        var (server, client, _) = (await admin.Value)!.Value;
        var name = "appr" + Guid.NewGuid().ToString("N")[..6];
        var basic = (await Json(client.GetAsync("api/v0/user-roles/user-roles"))).EnumerateArray().Single(r => r.GetProperty("code").GetString() == "Basic");
        var id = (await Json(client.PostAsJsonAsync("api/v0/users", new
        {
            userName = name, displayName = name, email = $"{name}@example.org", password = "Passw0rd!x", password_confirm = "Passw0rd!x", role = basic.GetProperty("id").GetString(), groups = Array.Empty<int>(),
        }))).GetProperty("id").GetString()!;
        using (var scope = server.Services.CreateScope())
        {
            // licence rows, as an allocation past the licence check would leave them
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            foreach (var type in new[] { PMLicenseTypes.LicensedForEdit, PMLicenseTypes.Professional })
                db.Add(new UserLicense { Name = type.ToString(), LicenseType = type, LicenseStatus = LicenseStatus.Valid, LicenseUID = Guid.NewGuid().ToString(), EndDate = DateTime.UtcNow.AddDays(1), UserLicenseRelationships = [new() { UserId = id }] });
            await db.SaveChangesAsync();
        }
        var user = server.CreateClient();
        user.DefaultRequestHeaders.Authorization = new("Bearer", (await Json(user.PostAsJsonAsync("api/v0/auth/token", new { userName = name, password = "Passw0rd!x" }))).GetProperty("accessToken").GetString());
        return (user, id, name);
    });

    // A BPMN map with the given task nodes on its first draft; its id and that draft's id.
    static async Task<(Guid map, Guid draft)> MapWith(HttpClient client, string title, params string[] tasks)
    {
        var created = await Json(client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 1 }));
        var (map, draft) = (created.GetProperty("mapId").GetGuid(), created.GetProperty("branchId").GetGuid());
        var commands = tasks.Select((t, i) => new { commandType = "addNode", actionId = Guid.NewGuid(), nodeId = Guid.NewGuid(), x = i * 200, y = 0, width = 120, height = 60, type = "task", label = t });
        if (tasks.Length > 0) await Json(client.PostAsJsonAsync($"api/v0/maps/{map}/branches/{draft}/track", commands));
        return (map, draft);
    }

    static object Template(string name, string approverId, bool publishImmediately = false) => new
    {
        templateName = name, approvalName = name, publishImmediately, banChangeApprovers = false,
        stages = new[] { new { stageName = "Check", order = 1, approvalType = 1, successPrinciple = 2, banChangeApprovers = false, approvers = new[] { new { id = approverId, order = 1, deputies = Array.Empty<Guid>() } } } },
    };

    // Two templates are created and listed; one is deleted and is no longer listed.
    [Fact]
    public async Task Approval_templates_created_listed_deleted()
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

    // A template is edited: its stage is kept and a second stage is added, both with an approver sent without deputies.
    [Fact]
    public async Task Approval_template_edited_with_new_stage()
    {
        if (await admin.Value is not var (_, client, adminId)) return;
        var name = "D1 edit " + Guid.NewGuid().ToString("N")[..6];
        var id = (await Json(client.PostAsJsonAsync("api/v0/approval/template/create-template", Template(name, adminId)))).GetProperty("id").GetGuid();
        var stageId = (await Json(client.GetAsync($"api/v0/approval/template/get-templates?search={name}"))).EnumerateArray().Single().GetProperty("stages")[0].GetProperty("id").GetGuid();
        await Json(client.PutAsJsonAsync("api/v0/approval/template/update-template", new
        {
            id, templateName = name, approvalName = name, banChangeApprovers = false,
            stages = new object[]
            {
                new { id = (Guid?)stageId, stageName = "Check", order = 1, approvalType = 1, successPrinciple = 2, banChangeApprovers = false, approvers = new[] { new { id = adminId, order = 1 } } },
                new { id = (Guid?)null, stageName = "Sign", order = 2, approvalType = 1, successPrinciple = 2, banChangeApprovers = false, approvers = new[] { new { id = adminId, order = 1 } } },
            },
        }));
        var stages = (await Json(client.GetAsync($"api/v0/approval/template/get-templates?search={name}"))).EnumerateArray().Single().GetProperty("stages");
        Assert.Equal(["Check", "Sign"], stages.EnumerateArray().Select(s => s.GetProperty("stageName").GetString()).Order());
    }

    // A map's draft is sent for approval from a template, the admin approves it, the process moves on to publication;
    // the history tells the run and the map's branches show the published version.
    [Fact]
    public async Task Draft_approved_and_published()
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

    // A vote by a user who is not among the approvers is refused with the service's own message, and the approval goes on.
    [Fact]
    public async Task A_vote_by_someone_who_is_not_an_approver_is_refused()
    {
        if (await admin.Value is not var (_, client, adminId)) return;
        var (user, _, _) = await second.Value;
        var template = (await Json(client.PostAsJsonAsync("api/v0/approval/template/create-template", Template("D2 refusal " + Guid.NewGuid().ToString("N")[..6], adminId)))).GetProperty("id").GetGuid();
        var (map, draft) = await MapWith(client, "D2 refusal", "Check invoice");
        await Json(client.PostAsJsonAsync("api/v0/approval/process/start-approval", new { processId = map, approvalTemplateId = template, branchId = draft, comment = "" }));

        var vote = await user.PostAsJsonAsync("api/v0/approval/process/record-vote", new { processId = map, isApproved = true });
        Assert.Equal(HttpStatusCode.NotFound, vote.StatusCode);
        Assert.Contains("Approver not found", await vote.Content.ReadAsStringAsync());
        Assert.Equal(2, (await Json(client.GetAsync($"api/v0/query/maps/{map}/approval-process"))).GetProperty("approvalProcess").GetProperty("currentState").GetInt32()); // still in approval
    }

    // An external link to a map is created and listed; its ticket alone (no sign-in) reads the map's canvas until the link
    // is switched off; a deleted link is no longer listed.
    [Fact]
    public async Task Public_link_created_listed_and_read_without_signing_in()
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

    // The labels of a map's nodes on a branch's canvas, once the projection worker has written them.
    static async Task<(string Type, string Label)[]> Canvas(HttpClient client, Guid map, Guid branch, int count)
    {
        var canvas = await Until(() => Json(client.GetAsync($"api/v0/query/maps/{map}/branches/{branch}/canvas")), c => c.GetProperty("nodes").GetArrayLength() >= count);
        return canvas.GetProperty("nodes").EnumerateArray().Select(n => (n.GetProperty("type").GetString()!, n.GetProperty("data").GetProperty("label").GetString() ?? "")).OrderBy(n => n.Item2).ToArray();
    }

    // A file imported into a map's draft; until the projection worker has written the new map's canvas, the import finds no map.
    static async Task<HttpResponseMessage> Import(HttpClient client, Guid map, Guid draft, string fileName, byte[] file, Dictionary<string, string>? fields = null)
    {
        for (var i = 0; ; i++)
        {
            using var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", fileName } };
            foreach (var (key, value) in new Dictionary<string, string>(fields ?? []) { ["mapId"] = map.ToString(), ["branchId"] = draft.ToString(), ["actionId"] = Guid.NewGuid().ToString() })
                form.Add(new StringContent(value), key);
            var response = await client.PostAsync("api/v0/import/map-from-binary", form);
            if (response.StatusCode != HttpStatusCode.NotFound || i == 50) return response;
            await Task.Delay(200);
        }
    }

    // A one-page Visio drawing: masters (id, name) and shapes (id, master, text, x, y) in inches.
    static byte[] Vsdx((int Id, string Name)[] masters, (int Id, int Master, string Text, double X, double Y)[] shapes)
    {
        const string visio = "http://schemas.microsoft.com/office/visio/2012/main", rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var stream = new MemoryStream();
        using (var package = System.IO.Packaging.Package.Open(stream, FileMode.Create))
        {
            void Part(string uri, string xml) =>
                new StreamWriter(package.CreatePart(new Uri(uri, UriKind.Relative), "application/xml").GetStream()) { AutoFlush = true }.Write(xml);
            Part("/visio/pages/pages.xml", $"""<Pages xmlns="{visio}" xmlns:r="{rel}"><Page Name="Page-1"><PageSheet><Cell N="PageWidth" V="11"/><Cell N="PageHeight" V="8.5"/></PageSheet><Rel r:id="rId1"/></Page></Pages>""");
            package.GetPart(new Uri("/visio/pages/pages.xml", UriKind.Relative)).CreateRelationship(new Uri("page1.xml", UriKind.Relative), System.IO.Packaging.TargetMode.Internal, rel + "/page", "rId1");
            Part("/visio/pages/page1.xml", $"""<PageContents xmlns="{visio}"><Shapes>{string.Concat(shapes.Select(s =>
                $"""<Shape ID="{s.Id}" Master="{s.Master}" Type="Shape"><Cell N="PinX" V="{s.X}"/><Cell N="PinY" V="{s.Y}"/><Cell N="Width" V="1.5"/><Cell N="Height" V="0.75"/><Text>{s.Text}</Text></Shape>"""))}</Shapes><Connects/></PageContents>""");
            Part("/visio/masters/masters.xml", $"""<Masters xmlns="{visio}">{string.Concat(masters.Select(m => $"""<Master ID="{m.Id}" NameU="{m.Name}" Name="{m.Name}"/>"""))}</Masters>""");
        }
        return stream.ToArray();
    }

    // A .pmm, a BPMN file, a Visio drawing (with its comparison preview) and a Business Studio export are each imported
    // into a new map, whose canvas then holds their elements; a file of another kind is refused.
    [Fact]
    public async Task Pmm_bpmn_visio_and_business_studio_files_imported_into_maps()
    {
        if (await admin.Value is not var (_, client, _)) return;

        var pmm = await new WelveLia.PmmTools.PSModelToPmmExport().GetExportFileByteArray(WelveLia.PmmTools.PSExportModel.Create(new WelveLia.PmmCore.Schema.Configuration(),
        [
            new WelveLia.PmmCore.Schema.ExportMap
            {
                Name = "Order", Notation = "bpmn",
                Nodes = [new() { Id = "a", Type = "task", Text = "Take order", X = 0, Y = 0, Width = 120, Height = 60 }, new() { Id = "b", Type = "task", Text = "Pay order", X = 200, Y = 0, Width = 120, Height = 60 }],
                Connectors = [new() { Id = Guid.NewGuid(), Type = "step", SourceNodeId = "a", TargetNodeId = "b", SourcePointIndex = 4, TargetPointIndex = 7 }],
            },
        ]));
        var (map, draft) = await MapWith(client, "F1 pmm");
        Assert.True((await Json(Import(client, map, draft, "order.pmm", pmm))).GetProperty("isSuccess").GetBoolean());
        Assert.Equal([("task", "Pay order"), ("task", "Take order")], await Canvas(client, map, draft, 2));

        var bpmn = """
            <definitions xmlns="http://www.omg.org/spec/BPMN/20100524/MODEL" xmlns:bpmndi="http://www.omg.org/spec/BPMN/20100524/DI"
                xmlns:dc="http://www.omg.org/spec/DD/20100524/DC" xmlns:di="http://www.omg.org/spec/DD/20100524/DI" id="d" targetNamespace="http://example.org">
              <process id="p"><startEvent id="s" name="Order came"/><task id="t" name="Check stock"/><sequenceFlow id="f" sourceRef="s" targetRef="t"/></process>
              <bpmndi:BPMNDiagram id="g"><bpmndi:BPMNPlane id="pl" bpmnElement="p">
                <bpmndi:BPMNShape id="s_di" bpmnElement="s"><dc:Bounds x="100" y="100" width="36" height="36"/></bpmndi:BPMNShape>
                <bpmndi:BPMNShape id="t_di" bpmnElement="t"><dc:Bounds x="200" y="80" width="100" height="80"/></bpmndi:BPMNShape>
                <bpmndi:BPMNEdge id="f_di" bpmnElement="f"><di:waypoint x="136" y="118"/><di:waypoint x="200" y="118"/></bpmndi:BPMNEdge>
              </bpmndi:BPMNPlane></bpmndi:BPMNDiagram>
            </definitions>
            """;
        (map, draft) = await MapWith(client, "F1 bpmn");
        Assert.True((await Json(Import(client, map, draft, "stock.bpmn", System.Text.Encoding.UTF8.GetBytes(bpmn)))).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(["Check stock", "Order came"], (await Canvas(client, map, draft, 2)).Select(n => n.Label));

        // the preview pairs each master that the drawing uses with the element it becomes; the import takes that pairing
        var vsdx = Vsdx([(2, "Task"), (4, "Start Event")], [(1, 4, "Parcel came", 1, 4), (2, 2, "Sort parcel", 3, 4)]);
        using var preview = new MultipartFormDataContent { { new ByteArrayContent(vsdx), "file", "parcel.vsdx" }, { new StringContent("{}"), "settings" } };
        var pairs = await Json(client.PostAsync("api/v0/import/visio-comparison", preview));
        var pairing = pairs.EnumerateArray().ToDictionary(p => $"visioComparison[{p.GetProperty("source").GetProperty("id").GetInt32()}]", p => p.GetProperty("destinationTitle").GetString()!);
        Assert.Equal(new Dictionary<string, string> { ["visioComparison[2]"] = "task", ["visioComparison[4]"] = "start_event_none" }, pairing);
        (map, draft) = await MapWith(client, "F1 visio");
        var visioResult = await Json(Import(client, map, draft, "parcel.vsdx", vsdx, pairing));
        Assert.True(visioResult.GetProperty("isSuccess").GetBoolean(), visioResult.ToString());
        Assert.Equal([("start_event_none", "Parcel came"), ("task", "Sort parcel")], await Canvas(client, map, draft, 2));

        // a Business Studio export (an XML spreadsheet): one BPMN process with its Visio diagram, hex-encoded
        var diagram = Convert.ToHexString(Vsdx([(2, "Task")], [(1, 2, "Approve invoice", 1, 4), (2, 2, "Pay invoice", 3, 4)]));
        static string Sheet(string name, params string[][] rows) => $"""<Worksheet ss:Name="{name}"><Table>{string.Concat(rows.Select(r => $"<Row>{string.Concat(r.Select(c => $"""<Cell><Data ss:Type="String">{c}</Data></Cell>"""))}</Row>"))}</Table></Worksheet>""";
        var bs = $"""<?xml version="1.0"?><Workbook xmlns="urn:schemas-microsoft-com:office:spreadsheet" xmlns:ss="urn:schemas-microsoft-com:office:spreadsheet">{Sheet("BizArch.ActivityObsolete", ["guid_Key", "ActivityType", "Name"], ["A1", "BPMN", "Invoices"])}{Sheet("BizArch.ActivityDiagramFileStructure", ["guid_Owner", "File"], ["A1", "0x" + diagram])}</Workbook>""";
        (map, draft) = await MapWith(client, "F1 business studio");
        var bsResult = await Json(Import(client, map, draft, "invoices.xml", System.Text.Encoding.UTF8.GetBytes(bs), new() { ["notation"] = "bpmn" }));
        Assert.True(bsResult.GetProperty("isSuccess").GetBoolean(), bsResult.ToString());
        Assert.Equal([("task", "Approve invoice"), ("task", "Pay invoice")], await Canvas(client, map, draft, 2));

        var unknown = await Import(client, map, draft, "notes.txt", [1, 2, 3]);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("File extension is not allowed", await unknown.Content.ReadAsStringAsync());
    }

    // A map is exported to .pmm (with its comment) in the background and downloaded by its token; imported into another
    // map, the file gives the same nodes. The configuration goes out as a .pmc package with the notations; an image export of the map is recorded.
    [Fact]
    public async Task Map_exported_to_pmm_and_read_back_configuration_exported()
    {
        if (await admin.Value is not var (_, client, _)) return;
        var (map, draft) = await MapWith(client, "E2 returns", "Accept return", "Refund money");
        await Canvas(client, map, draft, 2);
        await Json(client.PostAsJsonAsync("api/v0/send-chat-by-process", new { processId = map, text = "Check the refund" }));
        var job = await Json(client.PostAsJsonAsync("api/v0/export/map", new { mapId = map, branchId = draft, exportComments = true, exportOssProps = false, jobId = Guid.NewGuid(), fileName = "returns" }));
        var token = job.GetProperty("downloadToken").GetString();
        HttpResponseMessage download;
        for (var i = 0; (download = await client.GetAsync($"api/v0/export/download-pmm?token={token}")).StatusCode == HttpStatusCode.NotFound && i < 50; i++) await Task.Delay(200);
        var pmm = await download.Content.ReadAsByteArrayAsync();
        Assert.True(download.IsSuccessStatusCode, System.Text.Encoding.UTF8.GetString(pmm));
        Assert.Equal("returns.pmm", download.Content.Headers.ContentDisposition?.FileName);
        var comment = Assert.Single(new WelveLia.PmmTools.PSModelFromPmmImport().GetImportModel(new MemoryStream(pmm)).Configuration.Comments);
        Assert.Equal(("Check the refund", null), (comment.Text, comment.ParentId)); // the map's comment, top-level

        var (copy, copyDraft) = await MapWith(client, "E2 returns copy");
        Assert.True((await Json(Import(client, copy, copyDraft, "returns.pmm", pmm))).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(await Canvas(client, map, draft, 2), await Canvas(client, copy, copyDraft, 2));

        var pmc = await client.PostAsJsonAsync("api/v0/export/configuration", new { exportNotation = true, exportPropertyTemplate = true });
        Assert.True(pmc.IsSuccessStatusCode);
        using var package = new System.IO.Compression.ZipArchive(await pmc.Content.ReadAsStreamAsync());
        var configuration = System.Xml.Linq.XDocument.Load(package.GetEntry("pm/configuration.xml")!.Open()).Root!;
        Assert.Contains(configuration.Elements("notation"), n => (string?)n.Attribute("name") == "BPMN" && n.Elements().Any());
        Assert.Contains(configuration.Elements("propertyTemplate"), t => (string?)t.Attribute("name") == "system_description");

        Assert.True(await Json(client.PostAsJsonAsync("api/v0/export/nodes-map", new { parentNode = new { id = map }, file_options = new { file_type = "png", file_suggested_title = "E2 returns" } })) is { ValueKind: JsonValueKind.True });
        var security = await Json(client.GetAsync("api/v0/audits/get-security-records?SortColumn=timestamp&SortDirection=descend&Pager.CurrentPage=1&Pager.CountOnPage=50"));
        Assert.Contains(security.GetProperty("data").EnumerateArray(), r => r.GetProperty("resourceId").GetString() == map.ToString() && r.GetProperty("message").GetString() == "png"
            && r.GetProperty("additionalPayload").GetProperty("mapTitle").GetString() == "E2 returns");
    }

    // Access rules (and the shares they take in) switched on or off, as an admin switches them in the settings.
    static Task<JsonElement> SecurityRules(HttpClient client, bool enabled) => Json(client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
    {
        ["securityrules"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = enabled ? "true" : "false" } } }
    }));

    // An approval started on a map tells its approver, another user, by mail.
    [Fact]
    public async Task Approver_told_by_mail()
    {
        if (await admin.Value is not var (_, client, _)) return;
        using var mail = await TestMailServer.StartAsync();
        if (mail is null) return;
        await mail.UseAsync(client);
        var (_, userId, name) = await second.Value;
        var title = "D2 mailed " + Guid.NewGuid().ToString("N")[..6];
        var template = (await Json(client.PostAsJsonAsync("api/v0/approval/template/create-template", Template(title, userId)))).GetProperty("id").GetGuid();
        var (map, draft) = await MapWith(client, title, "Check stock");
        await Json(client.PostAsJsonAsync("api/v0/approval/process/start-approval", new { processId = map, approvalTemplateId = template, branchId = draft, comment = "" }));

        // The notice is sent by a background worker.
        for (var i = 0; i < 50 && mail.Mails.Count == 0; i++) await Task.Delay(200);
        var notice = Assert.Single(mail.Mails);
        Assert.Equal($"{name}@example.org", Assert.Single(notice.To.Mailboxes).Address);
        Assert.Contains(title, notice.HtmlBody);
    }

    static async Task<bool> CanAccess(HttpClient user, Guid map, string role) =>
        (await Json(user.PostAsJsonAsync("api/v0/access-rules/resources/check-access", new { type = "Map", id = map.ToString(), minRole = role }))).GetBoolean();

    // With access rules on, the second user, who reads two maps shared with it, asks to edit both; the owner approves one
    // request and rejects the other, and the user's access follows; the approval is mailed to the user, naming the map.
    [Fact]
    public async Task Access_requests_approved_and_rejected()
    {
        if (await admin.Value is not var (_, client, _)) return;
        var (user, userId, name) = await second.Value;
        using var mail = await TestMailServer.StartAsync();
        if (mail is not null) await mail.UseAsync(client);
        var (granted, _) = await MapWith(client, "D3 granted", "Read me");
        var (refused, _) = await MapWith(client, "D3 refused", "Not for you");
        await SecurityRules(client, true);
        try
        {
            var requests = new Dictionary<Guid, Guid>();
            foreach (var map in new[] { granted, refused })
            {
                await Json(client.PostAsJsonAsync($"api/v0/share/map/{map}", new { role = "Reader", userIds = new[] { userId } }));
                requests[map] = (await Json(user.PostAsJsonAsync($"api/v0/access-request/map/{map}", new { comment = "I work on it" }))).GetGuid();
            }
            Assert.False(await CanAccess(user, granted, "Editor"));
            var listed = Assert.Single((await Json(client.GetAsync($"api/v0/access-request/map/{granted}"))).EnumerateArray());
            Assert.Equal((requests[granted], userId, "I work on it"), (listed.GetProperty("accessRequestId").GetGuid(), listed.GetProperty("userId").GetString(), listed.GetProperty("comment").GetString()));

            await Json(client.PostAsync($"api/v0/access-request/map/{granted}/request/{requests[granted]}/approve", null));
            await Json(client.PostAsync($"api/v0/access-request/map/{refused}/request/{requests[refused]}/reject", null));
            Assert.Empty((await Json(client.GetAsync($"api/v0/access-request/map/{granted}"))).EnumerateArray());
            Assert.Empty((await Json(client.GetAsync($"api/v0/access-request/map/{refused}"))).EnumerateArray());
            Assert.Equal((true, false, true), (await CanAccess(user, granted, "Editor"), await CanAccess(user, refused, "Editor"), await CanAccess(user, refused, "Reader")));
            if (mail is not null)
            {
                // The requester's mails: the approval's names the granted map (the rejection's the other).
                var told = Assert.Single(mail.Mails, m => m.To.Mailboxes.Single().Address == $"{name}@example.org" && m.HtmlBody.Contains("D3 granted"));
                Assert.Contains("D3 granted", told.Subject);
            }
        }
        finally { await SecurityRules(client, false); }
    }

    // With access rules on, a map is shared with the second user (found in the share user catalog) for editing, the role
    // is lowered to reading, and the share is revoked; the user's access follows each step.
    [Fact]
    public async Task Map_shared_changed_and_revoked()
    {
        if (await admin.Value is not var (_, client, _)) return;
        var (user, userId, name) = await second.Value;
        var (map, _) = await MapWith(client, "D4 shared", "Share me");
        var catalog = await Json(client.GetAsync("api/v0/share/user-catalog"));
        Assert.Contains(catalog.EnumerateArray(), u => u.GetProperty("id").GetString() == userId && u.GetProperty("email").GetString() == $"{name}@example.org");
        await SecurityRules(client, true);
        try
        {
            Assert.False(await CanAccess(user, map, "Reader"));
            await Json(client.PostAsJsonAsync($"api/v0/share/map/{map}", new { role = "Editor", userIds = new[] { userId } }));
            var share = Assert.Single((await Json(client.GetAsync($"api/v0/share/map/{map}"))).EnumerateArray());
            Assert.Equal((userId, "Editor"), (share.GetProperty("userId").GetString(), share.GetProperty("role").GetString()));
            Assert.True(await CanAccess(user, map, "Editor"));

            var id = share.GetProperty("id").GetGuid();
            await Json(client.PutAsJsonAsync($"api/v0/share/{id}", new { role = "Reader" }));
            Assert.Equal((false, true), (await CanAccess(user, map, "Editor"), await CanAccess(user, map, "Reader")));
            await Json(client.DeleteAsync($"api/v0/share/{id}"));
            Assert.Empty((await Json(client.GetAsync($"api/v0/share/map/{map}"))).EnumerateArray());
            Assert.False(await CanAccess(user, map, "Reader"));
        }
        finally { await SecurityRules(client, false); }
    }

    // The server finds Debian's chromium (installed by .ci/run), which opens the server's /process-map page (Chromium:BaseUrl)
    // for a map of two tasks and a connector: a PNG of the map's bounds (320 × 60 at the export's scale 1.5) with drawn pixels,
    // and a PDF; a map id that no map has gives an empty image and counts no map.
    [Fact]
    public async Task Map_exported_as_png_and_pdf_through_chromium()
    {
        if (await admin.Value is not var (_, client, _)) return;
        Assert.True((await Json(client.GetAsync("api/v0/export/check-chromium-exists"))).GetBoolean());
        var (map, draft) = await MapWith(client, "E1 shipping", "Take order", "Ship");
        var canvas = $"api/v0/query/maps/{map}/branches/{draft}/canvas";
        var nodes = (await Until(() => Json(client.GetAsync(canvas)), c => c.GetProperty("nodes").GetArrayLength() == 2))
            .GetProperty("nodes").EnumerateArray().OrderBy(n => n.GetProperty("position").GetProperty("x").GetDouble()).Select(n => n.GetProperty("id").GetGuid()).ToArray();
        await Json(client.PostAsJsonAsync($"api/v0/maps/{map}/branches/{draft}/track", new[] { new { commandType = "addConnector", actionId = Guid.NewGuid(), connectorId = Guid.NewGuid(),
            fromNodeId = nodes[0], toNodeId = nodes[1], type = 0, sourceAnchor = new { relX = 1, relY = 0.5 }, targetAnchor = new { relX = 0, relY = 0.5 }, label = "order" } }));
        await Until(() => Json(client.GetAsync(canvas)), c => c.GetProperty("connectors").GetArrayLength() == 1);

        async Task<(JsonElement result, byte[] file)> Export(string kind, object body)
        {
            var result = await Json(client.PostAsJsonAsync($"api/v0/export/{kind}", body));
            return (result, await client.GetByteArrayAsync($"api/v0/export/download-screenshot?token={result.GetProperty("downloadToken").GetString()}"));
        }
        var (png, image) = await Export("process-map-screenshot", new { mapId = map, branchId = draft, format = "PNG" });
        Assert.Equal(1, png.GetProperty("successCount").GetInt32());
        using (var bitmap = SkiaSharp.SKBitmap.Decode(image))
        {
            Assert.Equal((480, 90), (bitmap.Width, bitmap.Height));
            Assert.True(bitmap.Pixels.Count(p => p.Red < 128) > 500); // the nodes' borders, their labels and the connector
        }
        var (pdf, file) = await Export("process-map-pdf", new { mapId = map, branchId = draft, width = 29.7, height = 21, unit = "cm" });
        Assert.Equal(1, pdf.GetProperty("successCount").GetInt32());
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(file, 0, 4));

        var (unknown, none) = await Export("process-map-screenshot", new { mapId = Guid.NewGuid(), format = "PNG" });
        Assert.Equal((0, 0, 0, 0), (unknown.GetProperty("successCount").GetInt32(), unknown.GetProperty("emptyMaps").GetArrayLength(), unknown.GetProperty("failedMaps").GetArrayLength(), none.Length));
    }

    // A regulation template (a TipTap document: the map's title, then each task's name) with an uploaded style file gives
    // a .docx of a map that holds the map's process names and the style file's styles.
    [Fact]
    public async Task Regulation_exported_to_docx_with_style_file()
    {
        if (await admin.Value is not var (_, client, _)) return;
        var (map, draft) = await MapWith(client, "E3 purchasing", "Request quote", "Sign contract");
        await Canvas(client, map, draft, 2);

        using var style = new MemoryStream();
        using (var word = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(style, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            main.Document = new(new DocumentFormat.OpenXml.Wordprocessing.Body(new DocumentFormat.OpenXml.Wordprocessing.Paragraph()));
            main.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>().Styles = new(new DocumentFormat.OpenXml.Wordprocessing.Style(
                new DocumentFormat.OpenXml.Wordprocessing.StyleName { Val = "Regulation body" }) { Type = DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph, StyleId = "RegulationBody" });
        }
        using var upload = new MultipartFormDataContent { { new ByteArrayContent(style.ToArray()), "file", "house-style.docx" } };
        var styleFile = (await Json(client.PostAsync("api/v0/regulation-templates/style-files", upload))).GetGuid();

        static object Placeholder(string field) => new { type = "propertyPlaceholder", attrs = new { field } };
        var content = JsonSerializer.Serialize(new
        {
            type = "doc",
            content = new object[]
            {
                new { type = "heading", attrs = new { level = 1 }, content = new[] { Placeholder("map.title") } },
                new { type = "iterationGroup", attrs = new { iterableElements = JsonSerializer.Serialize(new[] { new { id = 1, name = "task" } }) },
                    content = new[] { new { type = "paragraph", content = new[] { Placeholder("element.label") } } } },
            },
        });
        var templateId = (await Json(client.PostAsJsonAsync("api/v0/regulation-templates", new { name = "E3 regulation " + Guid.NewGuid().ToString("N")[..6], content, styleFileId = styleFile }))).GetGuid();

        var docx = await client.PostAsJsonAsync($"api/v0/regulation-templates/{templateId}/export", new { mapId = map, branchId = draft });
        var bytes = await docx.Content.ReadAsByteArrayAsync();
        Assert.True(docx.IsSuccessStatusCode, System.Text.Encoding.UTF8.GetString(bytes));
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(new MemoryStream(bytes), false);
        var text = document.MainDocumentPart!.Document.Body!.InnerText;
        Assert.StartsWith("E3 purchasing", text);
        Assert.Contains("Request quote", text);
        Assert.Contains("Sign contract", text);
        Assert.Contains(document.MainDocumentPart.StyleDefinitionsPart!.Styles!.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>(), st => st.StyleId == "RegulationBody");
    }

    // A business process is created with an event log (the process-mining module switched on, a process-mining licence
    // row); its BI export is generated from the log, read (ready, one row an event) and deleted.
    [Fact]
    public async Task Bi_export_of_a_mined_process_created_read_deleted()
    {
        if (await admin.Value is not var (server, client, _)) return;
        if (Environment.GetEnvironmentVariable("Features__ProcessMiningModule") is null)
        {
            Environment.SetEnvironmentVariable("Features__ProcessMiningModule", "true");
            ((Microsoft.Extensions.Configuration.IConfigurationRoot)server.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()).Reload();
        }
        await Json(client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["processmining"] = new { settings = new Dictionary<string, object> { ["Enabled"] = new { value = "true" } } }
        }));
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            db.ProcessMiningLicenses.Add(new ProcessMiningLicense { LicenseUID = Guid.NewGuid().ToString(), LicenseStatus = LicenseStatus.Active, StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(1) });
            await db.SaveChangesAsync();
        }
        var log = "case,activity,time\nc1,Order,2026-03-02T09:00:00Z\nc1,Approve,2026-03-02T11:00:00Z\nc1,Pay,2026-03-02T14:00:00Z\nc2,Order,2026-03-02T10:00:00Z\nc2,Pay,2026-03-02T12:00:00Z\n";
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(log)), "file", "orders.csv" }, { new StringContent("E4 orders"), "name" }, { new StringContent("30"), "defaultWindowDays" }, { new StringContent("WindowEnd"), "mapVersionPolicy" },
            { new StringContent("""{"caseIdColumn":"case","activityColumn":"activity","timestampColumn":"time"}"""), "mappingJson" },
        };
        var created = await Json(client.PostAsync("api/v1/business-processes/with-log", form));
        var process = created.GetProperty("businessProcess").GetProperty("id").GetGuid();
        var export = $"api/v1/business-processes/{process}/bi-export";

        // the export is refused with no sources until the log's ingestion has completed
        HttpResponseMessage requested;
        for (var i = 0; (requested = await client.PostAsync(export, null)).StatusCode == HttpStatusCode.Conflict && i < 100; i++) await Task.Delay(200);
        Assert.Equal(HttpStatusCode.Accepted, requested.StatusCode);
        var ready = await Until(() => Json(client.GetAsync(export)), v => v.GetProperty("state").GetString() is "ready" or "failed");
        Assert.Equal(("ready", 5), (ready.GetProperty("state").GetString(), ready.GetProperty("rowsCount").GetInt32()));
        // the query that the export offers reads the published rows from the server's database
        await using var bi = new Npgsql.NpgsqlConnection(new Npgsql.NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG")) { Database = server.Database }.ConnectionString);
        await bi.OpenAsync();
        var query = ready.GetProperty("queries").GetProperty("eventLog").GetString()!;
        Assert.Equal(5L, await new Npgsql.NpgsqlCommand(query.Replace("SELECT *", "SELECT count(*)"), bi).ExecuteScalarAsync());

        await Json(client.DeleteAsync(export));
        Assert.Equal("not_generated", (await Json(client.GetAsync(export))).GetProperty("state").GetString());
        Assert.Null(await new Npgsql.NpgsqlCommand($"SELECT to_regclass('{query["SELECT * FROM ".Length..]}')::text", bi).ExecuteScalarAsync() as string);
    }
}
