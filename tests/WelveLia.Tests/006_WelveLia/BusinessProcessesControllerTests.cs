using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.ApiControllers.Ai;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

// Its services need the AI context, whose model needs pgvector (absent here): these are the checks made before them.
public class BusinessProcessesControllerTests
{
    // A struct: the server's marker scan, which registers classes, leaves it out when a test starts the server here.
    readonly struct Guard(bool allow, List<AccessRole> asked) : IBusinessProcessAccessGuard
    {
        public Task<bool> HasAccessAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken) => Task.FromResult(allow);
        public Task<bool> HasAccessIgnoringLicenseAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken)
        {
            asked.Add(role);
            return Task.FromResult(allow);
        }
    }

    static BusinessProcessesController Controller(Guard guard) =>
        new(null!, guard, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!)
        { ControllerContext = new() { HttpContext = new DefaultHttpContext() } };

    // An unknown mode is refused before access is asked; an editor is needed; a resume time must lie ahead.
    [Fact]
    public async Task SetObservability_ChecksModeAccessAndResumeTime()
    {
        var asked = new List<AccessRole>();
        var guard = new Guard(false, asked);
        Assert.IsType<BadRequestObjectResult>(await Controller(guard).SetObservability(Guid.NewGuid(), new("Sometimes", null, null)));
        Assert.Empty(asked);
        Assert.IsType<ForbidResult>(await Controller(guard).SetObservability(Guid.NewGuid(), new("Manual", null, null)));
        Assert.Equal([AccessRole.Editor], asked);
        Assert.IsType<BadRequestObjectResult>(await Controller(new Guard(true, [])).SetObservability(Guid.NewGuid(), new("Manual", null, DateTime.UtcNow.AddMinutes(-1))));
    }
}
