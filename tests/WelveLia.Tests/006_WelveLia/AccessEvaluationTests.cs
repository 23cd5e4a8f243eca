using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using Xunit;

namespace WelveLia.Tests.Server;

public class AccessEvaluationTests
{
    // The security services as the program registers them, on the given context; every other
    // dependency is an inert fake.
    static IAccessEvaluationService Evaluation(PSDatabaseContext db)
    {
        var services = new ServiceCollection().AddLogging().AddSingleton(db);
        services.AddScoped<IResourceAccessesService, WelveLia.Services.Core.AccessRules.ResourceAccesses.EnterpriseResourceAccessesService>();
        services.AddScoped<IAccessPolicyService, WelveLia.Services.Core.AccessRules.AccessPolicyService>();
        services.AddSecurity();
        foreach (var t in new[] { typeof(WelveLia.Services.Core.AccessRules.AccessEvaluationService), typeof(WelveLia.Services.Core.AccessRules.ResourceAccesses.EnterpriseResourceAccessesService) }
                     .SelectMany(c => c.GetConstructors()[0].GetParameters()).Select(p => p.ParameterType))
            if (t.IsInterface && !t.IsGenericType && services.All(s => s.ServiceType != t))
                services.AddSingleton(t, DispatchProxy.Create(t, typeof(AuthServiceTests.Fake)));
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IAccessEvaluationService>();
    }

    // An enabled rule naming the user grants its role on the data set it lists: the user is among
    // those with Editor on it, not among those with full access, and not on another data set.
    [Fact]
    public async Task RuleGrantsUserRoleOnListedResourceOnly()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "acc_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            // Rule filters are JSON columns, which the program opts into the same way.
            var source = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString);
            source.EnableDynamicJson();
            await using var data = source.Build();
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(data).Options);
            await db.Database.EnsureCreatedAsync();
            var anna = new ApplicationUser { UserName = "anna", Email = "anna@example.org", DisplayName = "anna", RefreshToken = "", ObjectId = "", AvatarUrl = "", PreferredLanguage = "en" };
            db.Users.Add(anna);
            db.AccessRules.Add(new AccessRule
            {
                Name = "editors", Enable = true, AccessRuleType = SecurityRuleType.Positive,
                UserFilters = [new PolicyFilter { Type = PolicyFilterType.User, Operator = PolicyFilterOperator.Equals, Equal = [anna.Id] }],
                ResourceAccesses = [new AccessRuleResource { AccessRuleResourceType = AccessRuleResourceType.Catalogs, ResourceId = "ds1", Role = AccessRole.Editor }]
            });
            await db.SaveChangesAsync();

            var evaluation = Evaluation(db);
            Assert.Contains(anna.Id, await evaluation.GetAccessibleUsersIds(AccessRuleResourceType.Catalogs, "ds1", AccessRole.Editor));
            Assert.DoesNotContain(anna.Id, await evaluation.GetAccessibleUsersIds(AccessRuleResourceType.Catalogs, "ds1", AccessRole.FullAccess));
            Assert.Empty(await evaluation.GetAccessibleUsersIds(AccessRuleResourceType.Catalogs, "ds2", AccessRole.Reader));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A ticket (shared link) reads maps without any licence or rule lookup, but may not edit them,
    // nor read other resource types.
    [Fact]
    public async Task TicketReadsMapsOnly()
    {
        var evaluation = Evaluation(new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql("Host=none").Options));
        var ticket = new UserDto(Guid.NewGuid(), UserCategory.Ticket, "");
        Assert.True(await evaluation.CanHaveAccessAsync(ticket, AccessRuleResourceType.Map, AccessRole.Reader, ["m1"], default));
        Assert.False(await evaluation.CanHaveAccessAsync(ticket, AccessRuleResourceType.Map, AccessRole.Editor, ["m1"], default));
        Assert.False(await evaluation.CanHaveAccessAsync(ticket, AccessRuleResourceType.Catalogs, AccessRole.Reader, ["c1"], default));
    }
}
