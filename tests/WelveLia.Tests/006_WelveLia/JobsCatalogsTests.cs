using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using WelveLia.Infrastructure.Persistence.Context;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>Catalogs, their import, the object repository, the org structure and the external API through requests to the started server.</summary>
[Collection("Server")]
public class JobsCatalogsTests
{
    static readonly Lazy<Task<(ServerFixture, HttpClient)?>> admin = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        // reads ask for a licence for editing, changes for a Professional one; a sign-in blocks the user's earlier tokens,
        // and two in one second give the same token
        await Task.Delay(1000);
        return (server, await server.AdminClientAsync(PMLicenseTypes.LicensedForEdit, PMLicenseTypes.Professional));
    });

    static Task<(ServerFixture, HttpClient)?> Admin() => admin.Value;

    // A catalog of a text key (the main field) and a number, with the given tags; its id.
    static async Task<Guid> CreateCatalog(HttpClient client, string name, params int[] tagIds)
    {
        await Json(client.PostAsJsonAsync("api/v0/catalogs/create-catalog", new
        {
            id = Guid.NewGuid(), name, description = "made by a test", tagIds,
            fields = new object[]
            {
                new { alias = "Code", dataType = "text", isRequired = true, isPrimaryKey = true, isMain = true, displayOrder = 1 },
                new { alias = "Amount", dataType = "integer", displayOrder = 2 },
            },
        }));
        var catalogs = await Json(client.GetAsync("api/v0/catalogs/get-catalogs"));
        return catalogs.EnumerateArray().Single(c => c.GetProperty("name").GetString() == name).GetProperty("id").GetGuid();
    }

    static Task<HttpResponseMessage> AddRows(HttpClient client, Guid id, params object[] rows) =>
        client.PostAsJsonAsync("api/v0/catalogs/add-rows?dataSetType=Catalog", new { dataSetId = id, rowsData = rows });

    static async Task<string[]> Codes(HttpClient client, Guid id)
    {
        var data = await Json(client.GetAsync($"api/v0/catalogs/{id}/get-data?dataSetType=Catalog&pageSize=50"));
        return [.. data.GetProperty("data").EnumerateArray().Select(r => r.EnumerateObject().Single(p => p.Name.EndsWith(".Code")).Value.GetString()!).Order()];
    }

    // A tagged catalog is created, two rows are added and read back; the key check answers that a key in use is not unique.
    [Fact]
    public async Task Catalog_created_with_tag_rows_added_read_and_key_checked()
    {
        if (await Admin() is not var (_, client)) return;
        var tagName = Unique("Finance");
        await Json(client.PostAsJsonAsync("api/v0/catalogs/tags", new { removeTagIds = Array.Empty<int>(), tagNamesForAdd = new[] { tagName }, tagsForUpdate = Array.Empty<object>() }));
        var tag = (await Json(client.GetAsync("api/v0/catalogs/tags"))).EnumerateArray().Single(t => t.GetProperty("name").GetString() == tagName).GetProperty("id").GetInt32();
        var id = await CreateCatalog(client, Unique("Cost centres "), tag);

        await Json(AddRows(client, id, new Dictionary<string, object> { ["Code"] = "CC-1", ["Amount"] = 10 }, new Dictionary<string, object> { ["Code"] = "CC-2", ["Amount"] = 25 }));
        var data = await Json(client.GetAsync($"api/v0/catalogs/{id}/get-data?dataSetType=Catalog&pageSize=50"));
        var rows = data.GetProperty("data").EnumerateArray().ToDictionary(r => r.EnumerateObject().Single(p => p.Name.EndsWith(".Code")).Value.GetString()!,
            r => r.EnumerateObject().Single(p => p.Name.EndsWith(".Amount")).Value.GetString());
        Assert.Equal(new Dictionary<string, string?> { ["CC-1"] = "10", ["CC-2"] = "25" }, rows);

        var structure = await Json(client.GetAsync($"api/v0/catalogs/get-catalog/{id}"));
        Assert.Equal(tag, structure.GetProperty("tagIds").EnumerateArray().Single().GetInt32());
        var code = structure.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("alias").GetString() == "Code").GetProperty("id").GetGuid();
        async Task<bool> IsUnique(string value) => (await Json(client.PostAsJsonAsync("api/v0/catalogs/check-is-unique-value?dataSetType=Catalog", new { dataSetId = id, fieldId = code, value }))).GetBoolean();
        Assert.False(await IsUnique("CC-1"));
        Assert.True(await IsUnique("CC-3"));
    }

    // A row that repeats a key is refused with the key's conflict, and the catalog keeps its rows.
    [Fact]
    public async Task Row_repeating_a_key_refused()
    {
        if (await Admin() is not var (_, client)) return;
        var id = await CreateCatalog(client, Unique("Plants "));
        await Json(AddRows(client, id, new Dictionary<string, object> { ["Code"] = "P-1", ["Amount"] = 1 }));
        var repeated = await AddRows(client, id, new Dictionary<string, object> { ["Code"] = "P-1", ["Amount"] = 2 });
        Assert.Equal(HttpStatusCode.Conflict, repeated.StatusCode);
        Assert.Contains("UniqueConstraintViolation", await repeated.Content.ReadAsStringAsync());
        Assert.Equal(["P-1"], await Codes(client, id));
    }

    // An update gives a field a default value: a row added without that field gets it.
    [Fact]
    public async Task Catalog_field_given_a_default_by_an_update()
    {
        if (await Admin() is not var (_, client)) return;
        var id = await CreateCatalog(client, Unique("Depots "));
        var amount = (await Json(client.GetAsync($"api/v0/catalogs/get-catalog/{id}"))).GetProperty("fields").EnumerateArray()
            .Single(f => f.GetProperty("alias").GetString() == "Amount").GetProperty("id").GetGuid();
        await Json(client.PutAsJsonAsync("api/v0/catalogs/update-catalog?dataSetType=Catalog",
            new { dataSetId = id, fieldsToUpdate = new[] { new { id = amount, alias = "Amount", dataType = "integer", defaultValue = "7", displayOrder = 2 } } }));
        await Json(AddRows(client, id, new Dictionary<string, object> { ["Code"] = "D-1" }));
        var data = await Json(client.GetAsync($"api/v0/catalogs/{id}/get-data?dataSetType=Catalog&pageSize=50"));
        Assert.Equal("7", data.GetProperty("data").EnumerateArray().Single().EnumerateObject().Single(p => p.Name.EndsWith(".Amount")).Value.GetString());
    }

    // A catalog made with a relation to itself (a parent field, a foreign key to its own key) is browsed as a tree:
    // the root row, then its children; a row whose parent is not in the catalog is refused by the foreign key.
    [Fact]
    public async Task Catalog_with_a_relation_to_itself_browsed_as_a_tree()
    {
        if (await Admin() is not var (_, client)) return;
        var id = Guid.NewGuid();
        await Json(client.PostAsJsonAsync("api/v0/catalogs/create-catalog-with-relation", new { id, name = Unique("Regions "), tagIds = Array.Empty<int>(), fields = new object[]
        {
            new { alias = "Code", dataType = "text", isRequired = true, isPrimaryKey = true, isMain = true, displayOrder = 1 },
            new { alias = "Parent", dataType = "text", isForeignKey = true, displayOrder = 2 },
        } }));
        static Dictionary<string, object?> Region(string code, string? parent) => new() { ["Code"] = code, ["Parent"] = parent };
        await Json(AddRows(client, id, Region("EU", null), Region("NO", "EU"), Region("SE", "EU")));
        var orphan = await AddRows(client, id, Region("US", "NA"));
        Assert.Equal(HttpStatusCode.BadRequest, orphan.StatusCode);
        Assert.Contains("ForeignKeyViolation", await orphan.Content.ReadAsStringAsync());

        static string Code(JsonElement item) => item.GetProperty("data").EnumerateObject().Single(p => p.Name.EndsWith(".Code")).Value.GetString()!;
        var root = (await Json(client.GetAsync($"api/v0/catalogs/get-catalog-tree-data?dataSetId={id}"))).EnumerateArray().Single();
        Assert.Equal(("EU", true), (Code(root), root.GetProperty("haveSelfReferenceChildren").GetBoolean()));
        var children = await Json(client.GetAsync($"api/v0/catalogs/get-catalog-tree-children-data?dataSetId={id}&dataSetIdValue=EU&getChildren=false"));
        Assert.Equal(["NO", "SE"], children.EnumerateArray().Select(Code));
    }

    // The admin makes a user's (its own) personal access token, shown once, which lists a catalog made through the API
    // with its fields; a token past the allowed expiry (90 days) is refused; without a token the listing is refused; the
    // health check answers. Personal access tokens are read only from HTTPS requests: a second start on the same databases
    // also listens over HTTPS, Kestrel's endpoint settings naming a self-signed certificate made here.
    [Fact]
    public async Task External_api_lists_catalogs_for_a_personal_access_token()
    {
        if (await Admin() is not var (server, client)) return;
        var name = Unique("Suppliers ");
        var id = await CreateCatalog(client, name);
        Guid admin;
        using (var scope = server.Services.CreateScope())
            admin = Guid.Parse(scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().Users.Single(u => u.UserName == "admin").Id);
        var tokens = $"api/v0/users/{admin}/personal-access-tokens";
        var tooLong = await client.PostAsJsonAsync(tokens, new { expirationDate = DateTime.UtcNow.AddDays(91) });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, tooLong.StatusCode);
        var made = await client.PostAsJsonAsync(tokens, new { expirationDate = DateTime.UtcNow.AddDays(1) });
        var token = await made.Content.ReadAsStringAsync();
        Assert.True(made.IsSuccessStatusCode, token);
        Assert.Matches("^[0-9a-f]{32}$", token);
        Assert.Equal(admin.ToString(), (await Json(client.GetAsync(tokens))).GetProperty("creatorId").GetString());

        var dir = Directory.CreateTempSubdirectory("tls").FullName;
        using var cert = SelfSignedPem(dir);
        var settings = new Dictionary<string, string>
        {
            ["Kestrel__Endpoints__Https__Url"] = "https://127.0.0.1:0",
            ["Kestrel__Endpoints__Https__Certificate__Path"] = Path.Combine(dir, "cert.pem"),
            ["Kestrel__Endpoints__Https__Certificate__KeyPath"] = Path.Combine(dir, "key.pem"),
        };
        foreach (var (setting, value) in settings) Environment.SetEnvironmentVariable(setting, value);
        await server.AgainAsync(async again =>
        {
            foreach (var setting in settings.Keys) Environment.SetEnvironmentVariable(setting, null);
            Directory.Delete(dir, true); // read when the server bound its endpoints
            var address = again.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single(a => a.StartsWith("https"));
            using var external = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } }) { BaseAddress = new Uri(address + "/") };

            Assert.Equal(HttpStatusCode.Unauthorized, (await external.GetAsync("api/external/v1/catalogs?pageSize=100")).StatusCode);
            using var listing = new HttpRequestMessage(HttpMethod.Get, "api/external/v1/catalogs?pageSize=100") { Headers = { { "Personal-Access-Token", token } } };
            var catalog = (await Json(external.SendAsync(listing))).GetProperty("items").EnumerateArray().Single(c => c.GetProperty("id").GetString() == id.ToString());
            Assert.Equal(name, catalog.GetProperty("name").GetString());
            Assert.Equal(["Code", "Amount"], catalog.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
            Assert.Equal("healthy", (await Json(external.GetAsync("api/external/v1/health"))).GetProperty("status").GetString());
        });
        // a start logs out the users signed in before it (it clears their tokens' expiry jobs): the admin signs in again
        await Task.Delay(1000);
        client.DefaultRequestHeaders.Authorization = (await server.AdminClientAsync(PMLicenseTypes.LicensedForEdit, PMLicenseTypes.Professional)).DefaultRequestHeaders.Authorization;
    }

    // The org structure made from the simple template (its tables renamed: the template's Russian names make column aliases
    // longer than PostgreSQL's 63 bytes): a unit with a sub-unit, a position there and an employee in it; the tables' ids.
    static readonly Lazy<Task<(Guid units, Guid positions, Guid staff)>> orgStructure = new(async () =>
    {
        var client = (await Admin())!.Value.Item2;
        if ((await client.GetAsync("api/v0/org-struct-catalogs/get-org-structure-skeleton")).StatusCode == HttpStatusCode.OK)
            await Json(client.DeleteAsync("api/v0/org-struct-catalogs/delete-org-structure-skeleton"));
        var template = JsonNode.Parse(await client.GetStringAsync("api/v0/org-struct-catalogs/get-template?template=SimplePattern"))!;
        string[] names = ["Units", "Positions", "Staff"];
        for (var i = 0; i < 3; i++) template["datasets"]![i]!["name"] = names[i];
        var created = await Json(client.PostAsJsonAsync("api/v0/org-struct-catalogs/create-skeleton", template));
        var ids = created.GetProperty("dataSets").EnumerateArray().ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("id").GetGuid());
        Task<JsonElement> Rows(string table, params Dictionary<string, object?>[] rows) =>
            Json(client.PostAsJsonAsync("api/v0/catalogs/add-rows?dataSetType=OrgStructure", new { dataSetId = ids[table], rowsData = rows }));
        await Rows("Units", new Dictionary<string, object?> { ["Id"] = "OU-1", ["Наименование"] = "Head office", ["Id родителя"] = null }, new Dictionary<string, object?> { ["Id"] = "OU-2", ["Наименование"] = "Sales", ["Id родителя"] = "OU-1" });
        await Rows("Positions", new Dictionary<string, object?> { ["Id"] = "P-1", ["Наименование"] = "Manager", ["Организационная единица id"] = "OU-2" });
        await Rows("Staff", new Dictionary<string, object?> { ["Id"] = "E-1", ["ФИО"] = "Ivan Petrov", ["Должности id"] = "P-1" });
        return (ids["Units"], ids["Positions"], ids["Staff"]);
    });

    static string Main(JsonElement item) => item.GetProperty("data").EnumerateObject().Single(p => p.Name.EndsWith(".Наименование")).Value.GetString()!;

    // The skeleton made from the template is read back (its tables' relationships with their stored ids), a second one is
    // refused; business roles are switched on; a search
    // finds the employee with its position and unit; the tree expands from the root down to the position.
    [Fact]
    public async Task Org_structure_created_from_template_searched_and_expanded()
    {
        if (await Admin() is not var (_, client)) return;
        var (units, positions, _) = await orgStructure.Value;
        var skeleton = await Json(client.GetAsync("api/v0/org-struct-catalogs/get-org-structure-skeleton"));
        Assert.Equal(["Positions", "Staff", "Units"], skeleton.GetProperty("dataSets").EnumerateArray().Select(d => d.GetProperty("name").GetString()).Order());
        var relations = (await Json(client.GetAsync("api/v0/org-struct-catalogs/get-org-structure-datasets-and-relations"))).GetProperty("relations").EnumerateArray().Select(r => r.GetProperty("id").GetGuid()).ToHashSet();
        var skeletonRelations = skeleton.GetProperty("dataSets").EnumerateArray()
            .SelectMany(d => d.GetProperty("childRelationships").EnumerateArray().Concat(d.GetProperty("parentRelationships").EnumerateArray())).Select(r => r.GetProperty("id").GetGuid()).ToHashSet();
        Assert.NotEmpty(skeletonRelations);
        Assert.Subset(relations, skeletonRelations);
        var again = await client.PostAsJsonAsync("api/v0/org-struct-catalogs/create-skeleton", JsonNode.Parse(await client.GetStringAsync("api/v0/org-struct-catalogs/get-template?template=SimplePattern")));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        await Json(client.PatchAsJsonAsync("api/v0/org-struct-catalogs/set-business-roles-enabled", new { isEnabled = true }));
        Assert.True((await Json(client.GetAsync("api/v0/org-struct-catalogs/get-org-structure-skeleton"))).GetProperty("isBusinessRolesEnabled").GetBoolean());

        var found = (await Json(client.GetAsync("api/v0/org-struct-catalogs/search-dataset-data?value=Petrov"))).EnumerateArray().SelectMany(l => l.GetProperty("rows").EnumerateArray()).Single();
        Assert.Equal(["Ivan Petrov", "Manager", "Sales"], found.GetProperty("values").EnumerateArray().Select(v => v.GetString()));

        object Step(Guid table, string value) => new { key = table, value = new { value, expanded = true } };
        var root = (await Json(client.PostAsJsonAsync("api/v0/org-struct-catalogs/expand-tree-to-depth", new { data = new[] { new[] { Step(units, "OU-2"), Step(positions, "P-1") } } }))).EnumerateArray().Single();
        // the path's siblings come too (other tests add units)
        var unit = root.GetProperty("childrenSelfReference").EnumerateArray().Single(u => Main(u) == "Sales");
        var position = unit.GetProperty("children").EnumerateArray().Single();
        Assert.Equal(("Head office", "Sales", "Manager"), (Main(root), Main(unit), Main(position)));
        Assert.True(position.GetProperty("isSelected").GetBoolean());
    }

    // A workbook of the given sheets, each a list of rows.
    static ByteArrayContent Xlsx(params (string sheet, string[][] rows)[] sheets)
    {
        using var book = new ClosedXML.Excel.XLWorkbook();
        foreach (var (sheet, rows) in sheets)
        {
            var ws = book.AddWorksheet(sheet);
            for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
        }
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return new ByteArrayContent(stream.ToArray());
    }

    // Previews an org-structure file and uploads what the preview found; the previewed keys to add.
    static async Task<string[]> Import(HttpClient client, Guid table, string type, HttpContent file, string fileName)
    {
        var preview = await Json(client.PostAsync($"api/v0/catalogs/import-datasets-from-file-preview?datasourceTypeId={type}&isOrgStructImport=true",
            new MultipartFormDataContent { { file, "file", fileName } }));
        await Json(client.PostAsJsonAsync("api/v0/catalogs/upload-datasets-data", new { fileName, dataSetsIdToSkipImport = new Dictionary<string, bool> { [table.ToString()] = false }, dataSetsType = 1 }));
        return [.. preview.GetProperty(table.ToString()).GetProperty("rowsKeysToAdd").EnumerateArray().Select(k => k[0].GetString()!)];
    }

    // An Excel file and a CSV file of units (the whole table: a unit missing from the file is deleted) are previewed and
    // uploaded, and their new units land in the org structure's table; the download wizard previews a CSV file's columns; a data file's sheets are listed.
    [Fact]
    public async Task Excel_and_csv_files_previewed_and_uploaded()
    {
        if (await Admin() is not var (_, client)) return;
        var (units, _, _) = await orgStructure.Value;
        string[] header = ["Id", "Наименование", "Id родителя"];
        Assert.Equal(["OU-4"], await Import(client, units, "Excel", Xlsx(("Units", [header, ["OU-1", "Head office", ""], ["OU-2", "Sales", "OU-1"], ["OU-4", "Finance", "OU-1"]])), "units.xlsx"));
        var csv = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(string.Join(",", header) + "\nOU-1,Head office,\nOU-2,Sales,OU-1\nOU-4,Finance,OU-1\nOU-5,Legal,OU-1\n"));
        Assert.Equal(["OU-5"], await Import(client, units, "CSV", csv, "Units.csv"));
        var data = await Json(client.GetAsync($"api/v0/catalogs/{units}/get-data?dataSetType=OrgStructure&pageSize=50"));
        var rows = data.GetProperty("data").EnumerateArray().Select(r => (r.GetProperty("Units.Id").GetString(), r.GetProperty("Units.Наименование").GetString())).ToList();
        Assert.Contains(("OU-4", "Finance"), rows);
        Assert.Contains(("OU-5", "Legal"), rows);

        var wizard = await Json(client.PostAsync("api/v0/download-wizard/upload-file-and-preview", new MultipartFormDataContent
        {
            { new StringContent("{\"fileType\":5,\"previewCount\":1}"), "request" }, { new ByteArrayContent("city;people\nOslo;700000\nBergen;290000\n"u8.ToArray()), "file", "cities.csv" }
        }));
        Assert.Equal(["city", "people"], wizard.GetProperty("queryData").GetProperty("fieldData").EnumerateArray().Select(f => f.GetProperty("columnName").GetString()));
        Assert.Equal(2, wizard.GetProperty("totalCount").GetInt32());
        var datafile = await Json(client.PostAsync("api/v0/files/upload-datafile?datasource_type_id=Excel",
            new MultipartFormDataContent { { Xlsx(("Cities", [["city"], ["Oslo"]]), ("Towns", [["town"], ["Lom"]])), "file", "places.xlsx" } }));
        Assert.Equal(["Cities", "Towns"], datafile.GetProperty("parameters").GetProperty("sheet_name").EnumerateArray().Select(n => n.GetString()));
    }

    // The import wizard's first steps: a file uploaded (its settings cached: a CSV file's first delimiter, ';', a workbook's
    // first sheet) and its two columns matched to the catalog's fields; the settings' cache name.
    static async Task<string> Uploaded(HttpClient client, int type, byte[] file, string fileName)
    {
        var upload = await Json(client.PostAsync("api/v0/download-wizard/upload-file",
            new MultipartFormDataContent { { new StringContent($"{{\"fileType\":{type}}}"), "request" }, { new ByteArrayContent(file), "file", fileName } }));
        var config = upload.GetProperty("cacheSourceConfigName").GetString()!;
        await Json(client.PostAsJsonAsync("api/v0/download-wizard/cache-selected-match-columns", new { cacheSourceConfigName = config,
            matchColumns = new[] { new { columnAlias = "Code", columnName = "Code", fileIndexColumn = 0 }, new { columnAlias = "Amount", columnName = "Amount", fileIndexColumn = 1 } } }));
        return config;
    }

    // A file whose extension is written in capitals is taken by the import wizard like any other.
    [Fact]
    public async Task Wizard_takes_a_file_whose_extension_is_in_capitals()
    {
        if (await Admin() is not var (_, client)) return;
        Assert.NotEmpty(await Uploaded(client, 5, "Code;Amount\nC-1;1\n"u8.ToArray(), "CODES.CSV"));
    }

    // A zip archive is taken by the import wizard whether its CSV file lies at its top or in a folder inside it.
    [Fact]
    public async Task Wizard_takes_a_zip_whose_file_lies_at_its_top_or_in_a_folder()
    {
        if (await Admin() is not var (_, client)) return;
        foreach (var entryName in new[] { "codes.csv", "export/codes.csv" })
        {
            var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(archive.CreateEntry(entryName).Open()))
                entry.Write("Code;Amount\nC-1;1\n");
            Assert.NotEmpty(await Uploaded(client, 5, zip.ToArray(), "codes.zip"));
        }
    }

    // A CSV file's and a workbook's three rows each, through the import wizard (the file uploaded, its columns
    // matched, the import previewed, then uploaded), land in a catalog of two fields, read back with the catalog's data.
    [Fact]
    public async Task Catalog_rows_imported_from_a_csv_and_an_xlsx_file_through_the_wizard()
    {
        if (await Admin() is not var (_, client)) return;
        foreach (var (type, file, fileName) in new[] { (5, "Code;Amount\nK-1;10\nK-2;20\nK-3;30\n"u8.ToArray(), "kinds.csv"),
            (4, await Xlsx(("Kinds", [["Code", "Amount"], ["X-1", "1"], ["X-2", "2"], ["X-3", "3"]])).ReadAsByteArrayAsync(), "kinds.xlsx") })
        {
            var id = await CreateCatalog(client, Unique("Kinds "));
            var config = await Uploaded(client, type, file, fileName);
            var preview = await Json(client.PostAsync("api/v0/catalogs/import-dataset-from-file-preview", new MultipartFormDataContent
            {
                { new ByteArrayContent(file), "file", fileName },
                { new StringContent(JsonSerializer.Serialize(new { datasetId = id, datasourceTypeId = type, isNeedRemoveExistData = false, cacheSourceConfigName = config })), "datasetPreviewImportRequest" },
            }));
            Assert.Equal(3, preview.GetProperty("rowsKeysToAdd").GetArrayLength());
            await Json(client.PostAsJsonAsync("api/v0/catalogs/upload-datasets-data", new { fileName, dataSetsIdToSkipImport = new Dictionary<string, bool> { [id.ToString()] = false }, dataSetsType = 2 }));
            var prefix = type == 5 ? "K" : "X";
            Assert.Equal([$"{prefix}-1", $"{prefix}-2", $"{prefix}-3"], await Codes(client, id));
        }
    }

    // A catalog made with a file's data: create-catalog-with-data makes the catalog and imports the file's rows; it is
    // listed and read back as a catalog. Without the file's cached settings (no upload step) it is refused and no catalog is made.
    [Fact]
    public async Task Catalog_created_with_the_data_of_a_file()
    {
        if (await Admin() is not var (_, client)) return;
        var name = Unique("Vendors ");
        var file = "Code;Amount\nV-1;1\nV-2;2\nV-3;3\n"u8.ToArray();
        var config = await Uploaded(client, 5, file, "vendors.csv");
        MultipartFormDataContent Form(string name, string? config) => new()
        {
            { new ByteArrayContent(file), "file", "vendors.csv" },
            { new StringContent(JsonSerializer.Serialize(new { name, tagIds = Array.Empty<int>(), fields = new object[]
            {
                new { alias = "Code", dataType = "text", isRequired = true, isPrimaryKey = true, isMain = true, displayOrder = 1 },
                new { alias = "Amount", dataType = "integer", displayOrder = 2 },
            } })), "dataSetToCreate" },
            { new StringContent(JsonSerializer.Serialize(new { cacheSourceConfigName = config })), "datasetPreviewImportRequest" },
        };
        var id = (await Json(client.PostAsync("api/v0/catalogs/create-catalog-with-data", Form(name, config)))).GetGuid();
        Assert.Contains(id, (await Json(client.GetAsync("api/v0/catalogs/get-catalogs"))).EnumerateArray().Select(c => c.GetProperty("id").GetGuid()));
        Assert.Equal(["V-1", "V-2", "V-3"], await Codes(client, id));

        Assert.False((await client.PostAsync("api/v0/catalogs/create-catalog-with-data", Form(name + " unsent", null))).IsSuccessStatusCode);
        Assert.DoesNotContain(name + " unsent", (await Json(client.GetAsync("api/v0/catalogs/get-catalogs"))).EnumerateArray().Select(c => c.GetProperty("name").GetString()));
    }

    // The import preview of the rows to delete and to update, on a table of a two-field key holding (A, B), (B, A) and
    // (A, C): each key shows the stored row (and for an update the file's row) whose key fields hold its values in their order.
    [Fact]
    public async Task Import_preview_shows_the_rows_to_delete_and_update_by_their_keys_in_field_order()
    {
        if (await Admin() is not var (_, client)) return;
        var name = Unique("Routes ");
        await Json(client.PostAsJsonAsync("api/v0/catalogs/create-catalog", new { id = Guid.NewGuid(), name, tagIds = Array.Empty<int>(), fields = new object[]
        {
            new { alias = "From", dataType = "text", isRequired = true, isPrimaryKey = true, isPartOfCompositePrimaryKey = true, isMain = true, displayOrder = 1 },
            new { alias = "To", dataType = "text", isRequired = true, isPrimaryKey = true, isPartOfCompositePrimaryKey = true, displayOrder = 2 },
            new { alias = "Note", dataType = "text", displayOrder = 3 },
        } }));
        var id = (await Json(client.GetAsync("api/v0/catalogs/get-catalogs"))).EnumerateArray().Single(c => c.GetProperty("name").GetString() == name).GetProperty("id").GetGuid();
        await Json(AddRows(client, id, new Dictionary<string, object> { ["From"] = "A", ["To"] = "B", ["Note"] = "ab" }, new Dictionary<string, object> { ["From"] = "B", ["To"] = "A", ["Note"] = "ba" },
            new Dictionary<string, object> { ["From"] = "A", ["To"] = "C", ["Note"] = "ac" }));
        var preview = await Json(client.PostAsJsonAsync("api/v0/catalogs/get-org-struct-rows-for-import", new { fileDataSetsTablesData = Array.Empty<object>(), getRowsForImportRequest = new
        {
            needRemoveExistRows = true, rowsType = 3, dataSetImportMetric = new Dictionary<Guid, object> { [id] = new
            {
                dataSetName = name, rowsKeysToAdd = Array.Empty<string[]>(), rowsKeysToUpdate = Array.Empty<string[]>(), rowsKeysToDelete = new[] { new[] { "B", "A" }, new[] { "A", "B" } }, rulesViolation = Array.Empty<object>()
            } }
        } }));
        string Value(JsonElement row, string field) => row.GetProperty("values").EnumerateArray().Single(v => v.GetProperty("columnName").GetString()!.EndsWith(field)).GetProperty("value").GetString()!;
        var rows = preview.GetProperty(name).GetProperty("result").GetProperty("rows").EnumerateArray().Select(r => Value(r, ".From") + ">" + Value(r, ".To"));
        Assert.Equal(["B>A", "A>B"], rows);

        // the file's new notes for (A, B) and (A, C): each update shows its own stored note and the file's
        var update = await Json(client.PostAsJsonAsync("api/v0/catalogs/get-org-struct-rows-for-import", new { fileDataSetsTablesData = new[] { new { name, rows = new[]
        {
            new { columns = new Dictionary<string, string> { ["From"] = "A", ["To"] = "B", ["Note"] = "ab2" } }, new { columns = new Dictionary<string, string> { ["From"] = "A", ["To"] = "C", ["Note"] = "ac2" } },
        } } }, getRowsForImportRequest = new
        {
            needRemoveExistRows = true, rowsType = 2, dataSetImportMetric = new Dictionary<Guid, object> { [id] = new
            {
                dataSetName = name, rowsKeysToAdd = Array.Empty<string[]>(), rowsKeysToUpdate = new[] { new[] { "A", "B" }, new[] { "A", "C" } }, rowsKeysToDelete = Array.Empty<string[]>(), rulesViolation = Array.Empty<object>()
            } }
        } }));
        string Old(JsonElement row, string field) => row.GetProperty("values").EnumerateArray().Single(v => v.GetProperty("columnName").GetString()!.EndsWith(field)).GetProperty("oldValue").GetString()!;
        var updated = update.GetProperty(name).GetProperty("result").GetProperty("rows").EnumerateArray().Select(r => Old(r, ".From") + ">" + Old(r, ".To") + ": " + Old(r, ".Note") + ">" + Value(r, ".Note"));
        Assert.Equal(["A>B: ab>ab2", "A>C: ac>ac2"], updated);
    }

    // A catalog is bound to BPMN's input data element as an object source; a BPMN map lists it among its sources, the
    // repository search and the source's rows find a row by its name (whole, in any case); no map uses it yet.
    [Fact]
    public async Task Catalog_bound_as_object_source_and_searched_in_the_repository()
    {
        if (await Admin() is not var (_, client)) return;
        var id = await CreateCatalog(client, Unique("Systems "));
        await Json(AddRows(client, id, new Dictionary<string, object> { ["Code"] = "SAP-ERP", ["Amount"] = 1 }, new Dictionary<string, object> { ["Code"] = "CRM", ["Amount"] = 2 }));
        var bpmn = (await Json(client.GetAsync("api/v0/catalogs/object-source-available-notation-elements"))).EnumerateArray().Single(n => n.GetProperty("name").GetString() == "BPMN");
        var inputData = bpmn.GetProperty("elements").EnumerateArray().Single(e => e.GetProperty("name").GetString() == "inputData").GetProperty("id").GetInt32();
        var notation = bpmn.GetProperty("id").GetInt32();
        await Json(client.PutAsJsonAsync($"api/v0/catalogs/object-source/{id}", new { isEnabled = true, notationElements = new[] { new { notationId = notation, notationElementId = inputData } } }));
        Assert.True((await Json(client.GetAsync($"api/v0/catalogs/object-source/{id}"))).GetProperty("isEnabled").GetBoolean());

        var map = (await Json(client.PostAsJsonAsync("api/v0/maps", new { title = Unique("Repository map "), notation = "bpmn", level = 1 }))).GetProperty("mapId").GetString();
        Assert.Contains(id, (await Json(client.GetAsync($"api/v0/catalogs/object-repository-sources?mapId={map}"))).EnumerateArray().Select(s => s.GetProperty("dataSetId").GetGuid()));
        var group = (await Json(client.GetAsync($"api/v0/catalogs/object-repository-search?mapId={map}&searchText=sap-erp"))).EnumerateArray().Single(g => g.GetProperty("source").GetProperty("dataSetId").GetGuid() == id);
        Assert.Equal("SAP-ERP", group.GetProperty("rows").EnumerateArray().Single().GetProperty("name").GetString());
        var rows = await Json(client.GetAsync($"api/v0/catalogs/object-repository-rows/{id}?searchText=crm"));
        Assert.Equal("CRM", rows.GetProperty("rows").EnumerateArray().Single().GetProperty("rowKey").GetString());

        var usage = await Json(client.GetAsync($"api/v0/catalogs/object-source-usage-count/{id}"));
        Assert.Equal(0, usage.GetProperty("total").GetInt32());
        Assert.Equal(inputData, usage.GetProperty("byNotationElement").EnumerateArray().Single().GetProperty("notationElementId").GetInt32());
    }

    // The employees' names are the org structure's, through a FullName property template bound to its staff table. The
    // admin claims an employee (a suggestion) and confirms it, so the admin's own employee is that one; the admin links a new
    // user to another employee, listed with the link and kept as that employee's identity.
    [Fact]
    public async Task Users_linked_to_org_structure_employees()
    {
        if (await Admin() is not var (_, client)) return;
        var (_, _, staff) = await orgStructure.Value;
        await Json(client.PostAsJsonAsync("api/v0/catalogs/add-rows?dataSetType=OrgStructure", new { dataSetId = staff, rowsData = new[] { new Dictionary<string, object?> { ["Id"] = "E-2", ["ФИО"] = "Olga Smirnova", ["Должности id"] = "P-1" } } }));
        var group = (await Json(client.GetAsync("api/v0/property-templates/group")))[0].GetProperty("id").GetGuid();
        var name = (await Json(client.GetAsync($"api/v0/catalogs/get-catalog/{staff}"))).GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("isMain").GetBoolean()).GetProperty("id").GetGuid();
        await Json(client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name = "FullName", displayName = "Full name", propertyTemplateGroupId = group, dataSetPropertyTemplate = new { dataSetId = staff, additionalFieldId = name } }));
        Assert.Equal("E-1", (await Json(client.GetAsync("api/v0/identity/employees/search?term=Petrov"))).EnumerateArray().Single().GetProperty("employeeRowId").GetString());

        var claim = await Json(client.PostAsync("api/v0/identity/me/claim-employee/E-1", null));
        Assert.Equal("Suggested", claim.GetProperty("status").GetString());
        await Json(client.PostAsync($"api/v0/identity/links/{claim.GetProperty("linkId").GetGuid()}/confirm", null));
        var mine = await Json(client.GetAsync("api/v0/identity/me/employee"));
        Assert.Equal(("Confirmed", "Ivan Petrov"), (mine.GetProperty("status").GetString(), mine.GetProperty("employee").GetProperty("displayName").GetString()));

        var basic = (await Json(client.GetAsync("api/v0/user-roles/user-roles"))).EnumerateArray().Single(r => r.GetProperty("code").GetString() == "Basic");
        var olga = Unique("olga");
        var user = (await Json(client.PostAsJsonAsync("api/v0/users", new { userName = olga, displayName = olga, email = $"{olga}@example.org", password = "Passw0rd!x", password_confirm = "Passw0rd!x", role = basic.GetProperty("id").GetString(), groups = Array.Empty<int>() }))).GetProperty("id").GetString();
        await Json(client.PostAsJsonAsync("api/v0/identity/links", new { userId = user, employeeRowId = "E-2", reason = "HR record" }));
        var link = (await Json(client.GetAsync("api/v0/identity/links"))).GetProperty("items").EnumerateArray().Single(l => l.GetProperty("userName").GetString() == olga);
        Assert.Equal(("E-2", "Olga Smirnova", "Confirmed"), (link.GetProperty("employeeRowId").GetString(), link.GetProperty("employeeDisplayName").GetString(), link.GetProperty("status").GetString()));
        Assert.Equal(user, (await Json(client.GetAsync("api/v0/identity/employee-identities/E-2"))).GetProperty("identities").EnumerateArray().Single().GetProperty("externalId").GetString());
    }

    // A log's performers: the staff table gets a mail column, the employees' Email property. Of an ingested log's
    // performers, one whose e-mail names an employee is matched to it and one whose e-mail names none is left unmapped; once
    // that employee's row has a new key, the auto-match by e-mail moves the identity there; the unmapped one is assigned.
    [Fact]
    public async Task Log_performers_matched_by_email_auto_matched_and_an_unmapped_one_assigned()
    {
        // the process-mining set-up first (it starts the ClickHouse stand-in before the server); it signs the admin in too:
        // both classes' clients take one new token
        if (await JobsIntelligenceTests.pm.Value is not var (_, pm) || await Admin() is not var (server, client)) return;
        await Task.Delay(1000);
        client.DefaultRequestHeaders.Authorization = pm.DefaultRequestHeaders.Authorization =
            (await server.AdminClientAsync(PMLicenseTypes.LicensedForEdit, PMLicenseTypes.Professional)).DefaultRequestHeaders.Authorization;
        var (_, _, staff) = await orgStructure.Value;
        await Json(client.PutAsJsonAsync("api/v0/catalogs/update-catalog?dataSetType=OrgStructure", new { dataSetId = staff, fieldsToAdd = new[] { new { alias = "Mail", dataType = "text", displayOrder = 4 } } }));
        Dictionary<string, object?>[] Vera(string id) => [new() { ["Id"] = id, ["ФИО"] = "Vera Orlova", ["Должности id"] = "P-1", ["Mail"] = "vera@l6.test" }];
        await Json(client.PostAsJsonAsync("api/v0/catalogs/add-rows?dataSetType=OrgStructure", new { dataSetId = staff, rowsData = Vera("E-3") }));
        var mail = (await Json(client.GetAsync($"api/v0/catalogs/get-catalog/{staff}"))).GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("alias").GetString() == "Mail").GetProperty("id").GetGuid();
        var group = (await Json(client.GetAsync("api/v0/property-templates/group")))[0].GetProperty("id").GetGuid();
        await Json(client.PostAsJsonAsync("api/v0/property-templates/create-template", new { name = "Email", displayName = "E-mail", propertyTemplateGroupId = group, dataSetPropertyTemplate = new { dataSetId = staff, additionalFieldId = mail } }));

        await JobsIntelligenceTests.IngestedAsync(client, "Исполнители L6",
            "case,activity,timestamp,resource,email\nV1,Register,2026-03-02 09:00:00,vera,vera@l6.test\nV1,Check,2026-03-02 10:00:00,gleb,gleb@l6.test\nV1,Ship,2026-03-02 11:00:00,vera,vera@l6.test\n");
        async Task<JsonElement> Identity(string employee, string externalId) =>
            (await Json(client.GetAsync($"api/v0/identity/employee-identities/{employee}"))).GetProperty("identities").EnumerateArray().Single(i => i.GetProperty("externalId").GetString() == externalId);
        var matched = await Identity("E-3", "vera");
        Assert.Equal(("AutoMatched", "EmailExact", "vera@l6.test"), (matched.GetProperty("status").GetString(), matched.GetProperty("method").GetString(), matched.GetProperty("email").GetString()));
        var unmapped = (await Json(client.GetAsync("api/v0/identity/unmapped"))).EnumerateArray().Single(u => u.GetProperty("rawResource").GetString() == "gleb");
        Assert.Equal(1, unmapped.GetProperty("occurrences").GetInt64());

        await Json(client.PutAsJsonAsync("api/v0/catalogs/update-rows?dataSetType=OrgStructure", new { dataSetId = staff, rowsData = Vera("E-4"), oldPrimaryKeys = new[] { new Dictionary<string, string> { ["Id"] = "E-3" } } }));
        Assert.Equal(1, (await Json(client.PostAsync("api/v0/identity/auto-match-emails", null))).GetProperty("matchedCount").GetInt32());
        Assert.Equal("EmailExact", (await Identity("E-4", "vera")).GetProperty("method").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"api/v0/identity/unmapped/{unmapped.GetProperty("id").GetGuid()}/assign", new { employeeRowId = "E-4" })).StatusCode);
        var assigned = await Identity("E-4", "gleb");
        Assert.Equal(("Confirmed", "ManualAssignment"), (assigned.GetProperty("status").GetString(), assigned.GetProperty("method").GetString()));
        Assert.DoesNotContain((await Json(client.GetAsync("api/v0/identity/unmapped"))).EnumerateArray(), u => u.GetProperty("rawResource").GetString() == "gleb");
    }
}
