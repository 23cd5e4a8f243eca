using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class BusinessProcessAccessGuardTests
{
    sealed class Seats(params Guid[] blocked) : IBusinessProcessLicenseAvailability
    {
        public Task<IReadOnlySet<Guid>> GetBlockedAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct) => Task.FromResult<IReadOnlySet<Guid>>(ids.Where(blocked.Contains).ToHashSet());
        public Task EnsureLicensedAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
        public Task<BusinessProcessAvailabilitySnapshot> CaptureAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task LogChangesAsync(BusinessProcessAvailabilitySnapshot before, Guid actorUserId, CancellationToken ct) => throw new NotSupportedException();
    }

    static ClaimsPrincipal User(Guid id, string role = "") => new(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Role, role)], "test"));

    // A share grants its role and the roles it contains, not more; an administrator passes; a process without a seat is closed.
    [Fact]
    public async Task Shares_grant_the_roles_they_contain()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "bpguard_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var (editor, stranger, process, unlicensed) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            foreach (var id in new[] { process, unlicensed })
                db.BusinessProcessShares.Add(new BusinessProcessShare { BusinessProcessId = id, Role = AccessRole.Editor, SharedBy = editor.ToString(), SharedTo = editor.ToString(), SharedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
            var guard = new BusinessProcessAccessGuard(db, new Seats(unlicensed));

            Assert.True(await guard.HasAccessAsync(User(editor), process, AccessRole.Reader, default));
            Assert.True(await guard.HasAccessAsync(User(editor), process, AccessRole.Editor, default));
            Assert.False(await guard.HasAccessAsync(User(editor), process, AccessRole.FullAccess, default));
            Assert.False(await guard.HasAccessAsync(User(stranger), process, AccessRole.Reader, default));
            Assert.True(await guard.HasAccessAsync(User(stranger, "Admin"), process, AccessRole.FullAccess, default));
            Assert.False(await guard.HasAccessAsync(User(editor), unlicensed, AccessRole.Reader, default));
            Assert.True(await guard.HasAccessIgnoringLicenseAsync(User(editor), unlicensed, AccessRole.Reader, default));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
