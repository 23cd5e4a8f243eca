using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Services.Intelligence;
using WelveLia.ApiControllers;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.AI.Services.Intelligence.Scenario;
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
    // Echoes the utterance and the grounding activities it was given, as an understood intent.
    sealed class Scenarios : IScenarioIntentCompiler
    {
        public int Calls;
        public Task<ScenarioIntentResult> CompileAsync(string u, ScenarioIntentContext c, CancellationToken ct)
        { Calls++; return Task.FromResult(new ScenarioIntentResult(new ScenarioIntentDto { NewActivity = u, FromActivity = c.AvailableActivities[0] }, true, null)); }
        public Task<ScenarioPlanIntentResult> CompilePlanAsync(string u, ScenarioIntentContext c, CancellationToken ct) => throw new NotSupportedException();
    }

    // Scenario intent: a blank intent is 400 before the limiter and the compiler; a valid one returns the
    // compiler's result; past the user's 20 calls a minute the answer is 429 and the compiler is not called.
    [Fact]
    public async Task CompileScenarioIntent_ValidatesLimitsAndCompiles()
    {
        var c = Controller();
        c.ControllerContext.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "u1")], "t"));
        var compiler = new Scenarios();
        using var limiter = new IntelligenceRateLimiter(NullLogger<IntelligenceRateLimiter>.Instance);
        ScenarioIntentRequest Req(string u) => new(Guid.NewGuid(), u, ["A"], "2026-01-01", "2026-02-01");
        Assert.IsType<BadRequestObjectResult>(await c.CompileScenarioIntent(compiler, limiter, Req("  "), default));
        var ok = Assert.IsType<OkObjectResult>(await c.CompileScenarioIntent(compiler, limiter, Req("add review"), default));
        var intent = Assert.IsType<ScenarioIntentResult>(ok.Value).Intent;
        Assert.Equal(("add review", "A"), (intent.NewActivity, intent.FromActivity));
        for (var i = 1; i < IntelligenceRateLimiter.UserPermitLimit; i++) await c.CompileScenarioIntent(compiler, limiter, Req("x"), default);
        Assert.Equal(429, Assert.IsType<ObjectResult>(await c.CompileScenarioIntent(compiler, limiter, Req("x"), default)).StatusCode);
        Assert.Equal(IntelligenceRateLimiter.UserPermitLimit, compiler.Calls);
    }
}
