using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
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

    // A NotEqual filter keeps out the users it names; u1 is in group g1 and holds roles r1 and r2.
    [Fact]
    public void NotEqualFiltersExcludeTheirUsers()
    {
        var policy = new WelveLia.Services.Core.AccessRules.AccessPolicyService(new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql("Host=none").Options));
        UserRoleGroupDto[] rows = [new() { UserId = "u1", RoleId = "r1", GroupIds = "g1" }, new() { UserId = "u1", RoleId = "r2", GroupIds = "g1" }, new() { UserId = "u2", RoleId = "r2", GroupIds = "g2" }];
        string[] Kept(PolicyFilterType type, string value) => policy.ApplyFilters([new PolicyFilter { Type = type, Operator = PolicyFilterOperator.NotEquals, NotEqual = [value] }], rows).Select(r => r.UserId).Distinct().ToArray();
        Assert.Equal(["u2"], Kept(PolicyFilterType.Group, "g1"));
        Assert.Equal(["u2"], Kept(PolicyFilterType.Role, "r1"));
    }
}
