using System.Reflection;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Hubs;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Intelligence;
using Xunit;

namespace WelveLia.Tests.Server;

public class ActionHubExtensionsTests
{
    public class Rules : DispatchProxy
    {
        public Dictionary<string, AccessRole> Roles = new();
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(IAccessEvaluationService.GetOperationsOnResources)
                ? Task.FromResult(((IEnumerable<string>)args![2]!).Where(Roles.ContainsKey).ToDictionary(id => id, id => Roles[id]))
                : throw new NotSupportedException(method.Name);
    }

    // A presence's evaluation carries the user's role on the map, or the default role when no rule grants one.
    [Fact]
    public async Task AccessEvaluation_RoleOfTheResource()
    {
        var service = DispatchProxy.Create<IAccessEvaluationService, Rules>();
        ((Rules)(object)service).Roles["m1"] = AccessRole.Reader;
        var user = new UserDto(Guid.NewGuid(), null, "User");
        var granted = await service.GetAccessEvaluation(user, AccessRuleResourceType.Map, "m1");
        Assert.Equal((user.Id.ToString(), AccessRole.Reader), (granted.UserId, granted.EffectiveRole));
        Assert.Equal(default, (await service.GetAccessEvaluation(user, AccessRuleResourceType.Map, "m2")).EffectiveRole);
    }

    // The site language is the client's UI culture when sent.
    [Fact]
    public void SiteLanguage_FromUiCulture() =>
        Assert.Equal("de-DE", new IntelligenceHubRequest { SessionId = "s", Message = "m", UiCulture = "de-DE" }.ResolvedSiteLanguage);
}
