using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Services.FeatureFlags;
using WelveLia.ApiControllers;
using WelveLia.Domain.Core.Hangfire;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.ImportMapFromJson;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Map.Import;
using Xunit;

namespace WelveLia.Tests.Server;

public class ApiControllersTests
{
    static ClaimsPrincipal Principal(Guid id, string roles) => new(new ClaimsIdentity(
        [new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Role, roles)], "Bearer"));

    static T WithUser<T>(T controller, ClaimsPrincipal user) where T : ControllerBase
    {
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = user } };
        return controller;
    }

    [Fact]
    public async Task MapFromJson_ImportsAsTheCaller()
    {
        var id = Guid.NewGuid();
        var service = new JsonImport();
        var controller = WithUser(new MapImportApiController(null!, null!), Principal(id, "Basic"));
        var dto = new ImportMapFromJsonDto();

        var actionId = await controller.ImportFromJson(dto, service, CancellationToken.None);

        Assert.Equal(service.ActionId, actionId);
        Assert.Same(dto, service.Dto);
        Assert.Equal(id, service.User!.Id);
    }

    [Fact]
    public async Task FeatureFlagCheck_AnswersTheFlagState()
    {
        var controller = new FeatureFlagsApiController(new Flags());

        var on = Assert.IsType<OkObjectResult>(await controller.Check("on", CancellationToken.None));
        var off = Assert.IsType<OkObjectResult>(await controller.Check("off", CancellationToken.None));

        Assert.Equal(true, on.Value);
        Assert.Equal(false, off.Value);
    }

    // Writes on monitoring rules ask the guard for Editor on the business process; a refusal is 403.
    [Fact]
    public async Task MonitoringRuleWrite_NeedsEditor()
    {
        var guard = new Guard();
        var controller = WithUser(new MonitoringApiController(null!, guard), Principal(Guid.NewGuid(), "Basic"));

        var result = await controller.CreateRule(Guid.NewGuid(), null!);

        Assert.IsType<ForbidResult>(result);
        Assert.Equal(AccessRole.Editor, guard.Asked);
    }

    [Fact]
    public void IsAdmin_ReadsTheCommaJoinedRoleClaim()
    {
        Assert.True(Principal(Guid.NewGuid(), "Basic,Admin").IsAdmin());
        Assert.False(Principal(Guid.NewGuid(), "Basic,Administrator").IsAdmin());
    }

    [Fact]
    public void HangfireStateNames_MapToJobStates()
    {
        Assert.Equal(HangfireJobState.Succeeded, HangfireJobStateGenerator.GetEnumJobState("Succeeded"));
        Assert.Equal(HangfireJobState.Awaiting, HangfireJobStateGenerator.GetEnumJobState("Awaiting"));
    }

    sealed class JsonImport : IImportMapFromJsonService
    {
        public Guid ActionId { get; } = Guid.NewGuid();
        public ImportMapFromJsonDto? Dto;
        public UserDto? User;

        public Task<Guid> Import(ImportMapFromJsonDto dto, UserDto user, CancellationToken cancellationToken = default)
        {
            Dto = dto;
            User = user;
            return Task.FromResult(ActionId);
        }
    }

    sealed class Flags : IFeatureFlagService
    {
        public Task<bool> IsEnabledAsync(string flag, Guid? userId = null, CancellationToken ct = default) =>
            Task.FromResult(flag == "on");
    }

    sealed class Guard : IBusinessProcessAccessGuard
    {
        public AccessRole? Asked;

        public Task<bool> HasAccessAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken)
        {
            Asked = role;
            return Task.FromResult(false);
        }

        public Task<bool> HasAccessIgnoringLicenseAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken) =>
            Task.FromResult(false);
    }
}
