using System.Security.Claims;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.Common.Extensions;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>Limiter scope of an intent request: the business process it is about.</summary>
public static class IntelligencePromptSafety
{
    public static string ToIntelligenceScope(Guid businessProcessId) => $"process:{businessProcessId}";
}

/// <summary>Request-shaped calls of the graph-copilot endpoints over the compilers and the limiter.</summary>
public static class IntentRequestExtensions
{
    extension(GraphIntentRequest request)
    {
        public string Intent => request.Utterance;
        public Guid Scope => request.BusinessProcessId;
    }

    extension(ScenarioIntentRequest request)
    {
        public string Intent => request.Utterance;
        public Guid Scope => request.BusinessProcessId;
    }

    // The limiter keeps one user-level budget of billable LLM calls, shared by every action and scope.
    public static Task<bool> TryAcquireAsync(this IntelligenceRateLimiter limiter, ClaimsPrincipal user, string action, string scope, CancellationToken cancellationToken) =>
        Task.FromResult(limiter.TryAcquire(user.GetUserId()));

    public static Task<GraphIntentResult> CompileAsync(this IGraphIntentCompiler compiler, GraphIntentRequest request, CancellationToken cancellationToken) =>
        compiler.CompileAsync(request.Utterance, request.Snapshot, new GraphFieldContext { AvailableObjectTypes = request.AvailableObjectTypes, AvailableAttributeColumns = request.AvailableAttributeColumns ?? [], DataSpanStart = request.DataSpanStart, DataSpanEnd = request.DataSpanEnd }, cancellationToken);

    public static Task<ScenarioIntentResult> CompileAsync(this IScenarioIntentCompiler compiler, ScenarioIntentRequest request, CancellationToken cancellationToken) =>
        compiler.CompileAsync(request.Utterance, Context(request), cancellationToken);

    public static Task<ScenarioPlanIntentResult> CompilePlanAsync(this IScenarioIntentCompiler compiler, ScenarioIntentRequest request, CancellationToken cancellationToken) =>
        compiler.CompilePlanAsync(request.Utterance, Context(request), cancellationToken);

    static ScenarioIntentContext Context(ScenarioIntentRequest request) =>
        new() { AvailableActivities = request.AvailableActivities, DataSpanStart = request.DataSpanStart, DataSpanEnd = request.DataSpanEnd };
}
