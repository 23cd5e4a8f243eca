using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Identity.Roles;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using Xunit;

namespace WelveLia.Tests.Server;

public class RoleServiceTests
{
    sealed class Texts : IStringLocalizer<SharedResource>
    {
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments));
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    sealed class Audit : ISecurityAuditService
    {
        public List<string> Entries = [];
        public Task<AuditSecurityRecordsResponse> GetSecurityRecords(AuditSecurityRecordsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        Task Log<T>(string level, SecurityLogArguments<T> a) where T : struct, Enum { Entries.Add($"{level} {a.Action} {a.ActionResult}"); return Task.CompletedTask; }
        public Task LogInfo<T>(SecurityLogArguments<T> a, CancellationToken cancellationToken = default) where T : struct, Enum => Log("info", a);
        public Task LogWarning<T>(SecurityLogArguments<T> a, CancellationToken cancellationToken = default) where T : struct, Enum => Log("warn", a);
        public Task LogError<T>(SecurityLogArguments<T> a, CancellationToken cancellationToken = default) where T : struct, Enum => Log("error", a);
    }

    // A new role is stored with its description and can be renamed; a built-in role cannot.
    [Fact]
    public async Task Role_CreatedRenamed_BuiltInRefused()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "rol_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var roles = new RoleManager<ApplicationRole>(
                new RoleStore<ApplicationRole, PSDatabaseContext, string, IdentityUserRole<string>, ApplicationRoleClaim>(db),
                [], new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), NullLogger<RoleManager<ApplicationRole>>.Instance);
            var audit = new Audit();
            var service = new RoleService(null!, roles, db, null!, new Texts(), null!, null!, audit);

            var (_, id) = await service.CreateOrUpdateAsync(new CreateOrUpdateRoleRequest { Name = "Auditor", Description = "reads logs" });
            await service.CreateOrUpdateAsync(new CreateOrUpdateRoleRequest { Id = id, Name = "Reviewer", Description = "reads all" });
            var role = await service.GetByIdAsync(id);
            Assert.Equal(("Reviewer", "reads all"), (role.Name, role.Description));

            await roles.CreateAsync(new ApplicationRole(PSRoles.Admin));
            var admin = await roles.FindByNameAsync(PSRoles.Admin);
            await Assert.ThrowsAsync<ConflictException>(() =>
                service.CreateOrUpdateAsync(new CreateOrUpdateRoleRequest { Id = admin!.Id, Name = "Boss" }));
            Assert.Equal(PSRoles.Admin, (await service.GetByIdAsync(admin!.Id)).Name);
            Assert.Equal(["info Create Success", "info Update Success", "warn Update Failed"], audit.Entries);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
