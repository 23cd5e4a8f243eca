using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Auth.AD;
using WelveLia.Infrastructure.Auth.Kerberos;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services;
using WelveLia.Services.Core.Audit;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class IdentityUsersTests
{
    static async Task WithDatabase(Func<PSDatabaseContext, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "idu_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            await test(db);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    static UserManager<ApplicationUser> Users(PSDatabaseContext db) => new(
        new UserStore<ApplicationUser, ApplicationRole, PSDatabaseContext, string, IdentityUserClaim<string>,
            IdentityUserRole<string>, IdentityUserLogin<string>, IdentityUserToken<string>, ApplicationRoleClaim>(db),
        null!, new PasswordHasher<ApplicationUser>(), [new UserValidator<ApplicationUser>()], [new PasswordValidator<ApplicationUser>()],
        new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), null!, NullLogger<UserManager<ApplicationUser>>.Instance);

    // The model's non-null text columns get empty values, as a fresh account has them.
    static ApplicationUser NewUser(string name) => new()
        { UserName = name, Email = name + "@example.org", DisplayName = name, RefreshToken = "", ObjectId = "", AvatarUrl = "", PreferredLanguage = "en" };

    static object Make(Type t, PSDatabaseContext db, UserManager<ApplicationUser> users)
    {
        if (t == typeof(UserManager<ApplicationUser>)) return users;
        if (t == typeof(PSDatabaseContext)) return db;
        if (t == typeof(WelveLia.Services.Interfaces.Audit.ISecurityAuditService)) return new AuthServiceTests.SecurityLog();
        if (t == typeof(ActiveDirectoryProvider)) return new ActiveDirectoryProvider();
        if (t == typeof(KerberosAuthTicketValidator))
            return new KerberosAuthTicketValidator(new ConfigurationBuilder().Build(), NullLogger<KerberosAuthTicketValidator>.Instance);
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Microsoft.Extensions.Logging.ILogger<>))
            return Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(t.GetGenericArguments()))!;
        return DispatchProxy.Create(t, typeof(AuthServiceTests.Fake));
    }

    // A user stored through the identity user manager is found by name; a wrong password is
    // refused with the InvalidCredentials error and counted as a failed access; the right one passes.
    [Fact]
    public async Task Login_StoredUserWrongPassword_Refused()
    {
        await WithDatabase(async db =>
        {
            var users = Users(db);
            var anna = NewUser("anna");
            anna.EmailConfirmed = true;
            var created = await users.CreateAsync(anna, "Right-Pass1");
            Assert.True(created.Succeeded);
            // Failed logins are counted, three allowed.
            db.Settings.Add(new WelveLia.Domain.Core.Settings.Entity.Setting
            {
                Key = (int)WelveLia.Domain.Core.Settings.Enums.SettingsKey.failedaccess,
                Value = """{"settings":{"Enabled":{"value":"true"},"FailedAccessCount":{"value":"3"}}}"""
            });
            await db.SaveChangesAsync();
            var ctor = typeof(AuthService).GetConstructors().Single();
            var auth = (AuthService)ctor.Invoke(ctor.GetParameters().Select(p => Make(p.ParameterType, db, users)).ToArray());

            var error = await Assert.ThrowsAsync<BusinessValidationException>(() =>
                auth.Login(new LoginViewModel { UserName = "anna", Password = "Wrong-Pass1" }));
            Assert.Equal("InvalidCredentials", error.Message);
            Assert.Equal(1, (await users.FindByNameAsync("anna"))!.AccessFailedCount);
            Assert.True((await auth.GetAuthenticatedUserByCredentials("anna@example.org", "Right-Pass1")).IsAuth);
        });
    }

    // Group membership is kept as the user's "Groups" claim: a bulk change replaces it, and a bulk
    // delete drops it.
    [Fact]
    public async Task UserGroups_BulkChangeThenDelete()
    {
        await WithDatabase(async db =>
        {
            var users = Users(db);
            var user = NewUser("boris");
            Assert.True((await users.CreateAsync(user, "Right-Pass1")).Succeeded);
            var service = new UserGroupRelationshipsService(db, null!, null!, null!, NullLogger<UserGroupRelationshipsService>.Instance);

            await service.AddOrUpdateGroupToUserAsync(user.Id, [3, 7]);
            await service.BulkChangeUsersGroupsAsync([user.Id], [7, 9]);
            Assert.Equal([7, 9], await service.GetUserGroupsIdsAsync(user.Id));

            await service.BulkDeleteGroupsForUsersAsync([user.Id]);
            Assert.Empty(await service.GetUserGroupsIdsAsync(user.Id));
        });
    }

    // An access rule may grant any role of the ladder on a known resource type, but no role
    // outside it and nothing on an unknown type.
    [Fact]
    public void AccessRole_AllowedOnlyOnTheLadder()
    {
        Assert.True(AccessRoleConstants.IsAllowedRole(AccessRole.Editor, AccessRuleResourceType.Map));
        Assert.False(AccessRoleConstants.IsAllowedRole(0, AccessRuleResourceType.Map));
        Assert.False(AccessRoleConstants.IsAllowedRole(AccessRole.Reader, (AccessRuleResourceType)99));
    }

    // An imported group whose name is taken gets the first free "name (n)".
    [Fact]
    public void CopyName_FirstFreeNumber()
    {
        Assert.Equal("Sales", WelveLia.Helpers.NamingHelper.GetNameToCopyPreview("Sales", ["HR"]));
        Assert.Equal("Sales (2)", WelveLia.Helpers.NamingHelper.GetNameToCopyPreview("Sales", ["sales", "Sales (1)"]));
    }

    // A recorder takes one free, current licence of each type asked for; once none is left the
    // next recorder stays unlicensed and inactive.
    [Fact]
    public async Task ActivateRecorders_TakesFreeLicenceOnly()
    {
        await WithDatabase(async db =>
        {
            WelveLia.Domain.TaskRecorder.Entities.TaskRecorder Recorder(string name)
            {
                var r = new WelveLia.Domain.TaskRecorder.Entities.TaskRecorder();
                foreach (var p in r.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
                    p.SetValue(r, name);
                return r;
            }
            var (a, b) = (Recorder("a"), Recorder("b"));
            db.TaskRecorders.AddRange(a, b);
            var now = DateTime.UtcNow;
            db.MonitorLicenses.Add(new WelveLia.Domain.Core.Licensing.Entity.MonitorLicense
                { Type = QLicenseCore.TaskMonitorType.Light, StartDate = now.AddDays(-1), EndDate = now.AddDays(30) });
            await db.SaveChangesAsync();
            var service = new WelveLia.Services.Core.License.TM.TMLicensesService(db, new WelveLia.Infrastructure.Utilities.DateTimeProvider(),
                new AuthServiceTests.SecurityLog(), NullLogger<WelveLia.Services.Core.License.TM.TMLicensesService>.Instance);

            var first = await service.ActivateRecorders(new() { Ids = [a.Id], LightRecorderLicensed = true, DarkRecorderLicensed = true });
            Assert.True(first[a.Id].IsActivated);
            Assert.True(first[a.Id].IsLightRecorderLicensedAndEnabled);
            Assert.Equal(a.Id, (await db.MonitorLicenses.SingleAsync()).TaskRecorderId);

            var second = await service.ActivateRecorders(new() { Ids = [b.Id], LightRecorderLicensed = true });
            Assert.False(second[b.Id].IsActivated);
        });
    }
}
