using System.IdentityModel.Tokens.Jwt;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Utilities;
using WelveLia.InputModels.ExternalLinks;
using WelveLia.Services;
using WelveLia.ViewModels.ExternalLinks;
using Xunit;

namespace WelveLia.Tests.Server;

public class ExternalLinksServiceTests
{
    // A link gets its owner and a ticket-user token that ends with its date limit; it can be switched off, found by name and deleted once.
    [Fact]
    public async Task Link_CreateToggleListDelete()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "lnk_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["TokenKey"] = new string('k', 64) }).Build();
            var tokens = new JwtSecurityTokenService(config, db, null!, NullLogger<JwtSecurityTokenService>.Instance, null!, null!, null!, null!, new DateTimeProvider());
            var owner = Guid.NewGuid();
            var user = new CurrentUser();
            user.SetCurrentUserId(owner.ToString());
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new ExternalLinksService(db, tokens, user, localizer);
            var limit = DateTime.UtcNow.AddDays(1);

            var id = await service.Create(new CreateExternalLinkRequest { Name = "Order flow", IsDateLimited = true, DateLimit = limit, ProcessId = Guid.NewGuid() });
            var link = await service.GetById(id);
            Assert.True(link.IsEnabled);
            Assert.Equal(owner.ToString(), link.OwnerId);
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(link.Ticket);
            Assert.Equal(limit, jwt.ValidTo, TimeSpan.FromSeconds(1));

            await service.ChangeIsEnabledLink(id);
            Assert.False((await service.GetById(id)).IsEnabled);
            Assert.Equal(1, (await service.GetAll(new ExternalLinksPaginator { SearchText = "order" })).TotalRowsCount);
            Assert.Empty((await service.GetAll(new ExternalLinksPaginator { SearchText = "invoice" })).Links);

            await service.Delete(id);
            await Assert.ThrowsAsync<NotFoundException>(() => service.Delete(id));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
