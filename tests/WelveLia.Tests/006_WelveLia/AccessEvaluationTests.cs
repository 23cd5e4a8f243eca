using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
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
}
