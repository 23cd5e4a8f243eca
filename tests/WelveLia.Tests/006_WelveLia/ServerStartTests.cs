using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Persistence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.TaskMining.Persistence;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

[Collection("Server")]
public class ServerStartTests
{
    // The server's own start on fresh databases: its health answers, a wrong password is refused, every context's
    // schema is its model, and a second start on the same databases comes up too.
    [Fact]
    public async Task StartsOnFreshDatabases_AndAgainOnTheSame()
    {
        var server = await ServerFixture.Shared;
        if (server is null) return;
        var client = server.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/external/v1/health")).StatusCode);
        var login = await client.PostAsJsonAsync("api/v0/auth/token", new { userName = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, login.StatusCode);
        using (var scope = server.Services.CreateScope())
            foreach (var type in new[] { typeof(PSDatabaseContext), typeof(DataProtectionKeysDbContext), typeof(TelemetryDbContext), typeof(AuditDbContext),
                         typeof(ExternalStorageDbContext), typeof(AiDbContext), typeof(TaskMiningDbContext) })
            {
                var context = (DbContext)scope.ServiceProvider.GetRequiredService(type);
                Assert.False(context.Database.HasPendingModelChanges(), type.Name);
                Assert.Empty(await context.Database.GetPendingMigrationsAsync());
            }

        await server.AgainAsync(async again =>
            Assert.Equal(HttpStatusCode.OK, (await again.CreateClient().GetAsync("api/external/v1/health")).StatusCode));
    }

    // A request from another origin is answered without leave for that origin to read it.
    [Fact]
    public async Task ForeignOriginNotAllowed()
    {
        if (await ServerFixture.Shared is not { } server) return;
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/external/v1/health") { Headers = { { "Origin", "http://other.example" } } };
        var response = await server.CreateClient().SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
    }

    // The API document asked for again names its schemas as before.
    [Fact]
    public async Task ApiDocumentAskedAgainKeepsItsSchemaNames()
    {
        if (await ServerFixture.Shared is not { } server) return;
        async Task<string[]> Names() => (await Json(server.CreateClient().GetAsync("swagger/v1/swagger.json")))
            .GetProperty("components").GetProperty("schemas").EnumerateObject().Select(s => s.Name).Order().ToArray();
        Assert.Equal(await Names(), await Names());
    }

    // The API documentation (SwaggerSettings:Enable, as appsettings.json ships it, under /swagger): the document of every
    // action, a file upload beside form values as multipart, the health check its document filter adds, both security schemes.
    [Fact]
    public async Task ApiDocumentGenerated()
    {
        if (await ServerFixture.Shared is not { } server) return;
        var document = await Json(server.CreateClient().GetAsync("swagger/v1/swagger.json"));
        var paths = document.GetProperty("paths");
        var form = paths.GetProperty("/api/v1/business-processes/with-log").GetProperty("post").GetProperty("requestBody").GetProperty("content")
            .GetProperty("multipart/form-data").GetProperty("schema").GetProperty("properties");
        Assert.Equal(("string", "binary"), (form.GetProperty("file").GetProperty("type").GetString(), form.GetProperty("file").GetProperty("format").GetString()));
        Assert.True(form.TryGetProperty("mappingJson", out _));
        Assert.True(paths.TryGetProperty("/api/external/v1/health", out _));
        Assert.Equal(["Bearer", "Personal Access Token"], document.GetProperty("components").GetProperty("securitySchemes").EnumerateObject().Select(s => s.Name).Order());
    }
}
