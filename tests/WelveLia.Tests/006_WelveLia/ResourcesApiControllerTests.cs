using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.ApiControllers;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared;
using Xunit;

namespace WelveLia.Tests.Server;

public class ResourcesApiControllerTests
{
    // get-resources for the directory type lists the dynamic tables by name for an admin; others get 403.
    [Fact]
    public async Task GetResources_DirectoriesForAdminOnly()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "resapi_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            foreach (var table in new[] { "Zeta", "Alpha" })
                db.DynamicTables.Add(new DynamicTable { Id = Guid.NewGuid(), Name = table, TableNode = new DynamicTableNode { Id = Guid.NewGuid() }, PropertyType = new() });
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            ResourcesApiController Controller(string role) => new(db, null!, localizer, null!, null!)
            {
                ControllerContext = new() { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, role)], "test")) } }
            };

            var ok = Assert.IsType<OkObjectResult>(await Controller("Admin").GetResourcesByType((int)ResourceType.Directory));
            Assert.Equal(["Alpha", "Zeta"], ((System.Collections.IEnumerable)ok.Value!).Cast<object>().Select(o => (string)o.GetType().GetProperty("Title")!.GetValue(o)!));

            var user = Controller("User");
            Assert.IsType<JsonResult>(await user.GetResourcesByType((int)ResourceType.Directory));
            Assert.Equal(StatusCodes.Status403Forbidden, user.Response.StatusCode);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
