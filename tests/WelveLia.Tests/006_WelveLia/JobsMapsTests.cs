using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using QLicenseCore;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>Process maps and their configuration (A1–A8, B1–B4) through requests to the started server.</summary>
[Collection("Server")]
public class JobsMapsTests
{
    static readonly Lazy<Task<HttpClient?>> admin = new(async () =>
    {
        if (await ServerFixture.Shared is not { } server) return null;
        await Task.Delay(1000); // after another class's sign-in, a second apart
        return await server.AdminClientAsync(PMLicenseTypes.Pro, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
    });

    static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri} {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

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
    public async Task A1_Map_created_renamed_deleted_restored_keeps_its_new_title()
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
    public async Task A1_A_map_with_an_empty_title_is_refused()
    {
        if (await admin.Value is not { } client) return;
        var response = await client.PostAsJsonAsync("api/v0/maps", new { title = "", notation = "bpmn", level = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Title", await response.Content.ReadAsStringAsync());
    }
}
