using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Services.Intelligence;
using WelveLia.ApiControllers;
using Xunit;

namespace WelveLia.Tests.Server;

public class ProcessIntelligenceApiControllerTests
{
    // The replay service answers per query: "ok" finds cases, the others refuse with that reason.
    sealed class Replay : IDfgReplayService
    {
        public Task<ReplayStartResult> StartAsync(Guid c, DateTime f, DateTime t, int m, ClaimsPrincipal u, CancellationToken ct) => throw new NotSupportedException();
        public Task<ReplayCollectResult> CollectAsync(Guid c, DateTime f, DateTime t, int m, ReplayFilterScope s, ClaimsPrincipal u, CancellationToken ct) => throw new NotSupportedException();
        public Task<CaseDetailResult> GetCaseDetailAsync(Guid c, string id, ClaimsPrincipal u, CancellationToken ct) => throw new NotSupportedException();
        public Task<CaseSearchResult> SearchCasesAsync(Guid c, string q, int limit, int offset, ClaimsPrincipal u, CancellationToken ct) =>
            Task.FromResult(q == "ok" ? new CaseSearchResult(true, "", ["c1", "c2"]) : new CaseSearchResult(false, q, []));
    }

    static ProcessIntelligenceApiController Controller() =>
        new(null!, null!, null!, null!, null!, null!, null!, new Replay(), null!, null!, null!, null!, null!, null!, null!,
            NullLogger<ProcessIntelligenceApiController>.Instance, null!, null!)
        { ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() } };

    // Case search: found cases come back as caseIds; access-denied is 403, not-found 404, any other refusal 500.
    [Fact]
    public async Task SearchCases_MapsTheServiceAnswer()
    {
        var c = Controller();
        var ok = Assert.IsType<OkObjectResult>(await c.SearchCases(Guid.NewGuid(), "ok"));
        Assert.Contains("c2", System.Text.Json.JsonSerializer.Serialize(ok.Value));
        Assert.IsType<ForbidResult>(await c.SearchCases(Guid.NewGuid(), "access-denied"));
        Assert.IsType<NotFoundObjectResult>(await c.SearchCases(Guid.NewGuid(), "not-found"));
        Assert.Equal(500, Assert.IsType<ObjectResult>(await c.SearchCases(Guid.NewGuid(), "budget")).StatusCode);
    }
}
