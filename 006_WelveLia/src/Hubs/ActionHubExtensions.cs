using System.Globalization;
using System.Security.Claims;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Intelligence;

namespace WelveLia.Hubs;

/// <summary>A tool call seen while the answer streamed.</summary>
public sealed record IntelligenceToolCall(string CallId, AiCallbackType Type, object? ToolCallResult);

/// <summary>The final answer of a streamed chat turn and the tool calls it made.</summary>
public sealed record IntelligenceExecution(IntelligenceResponse Response, IReadOnlyList<IntelligenceToolCall> ToolCalls)
{
    public string Message => Response.Message;
    public static implicit operator IntelligenceResponse(IntelligenceExecution execution) => execution.Response;
}

public static class ActionHubExtensions
{
    /// <summary>Hands the client's map commands to the resilient hot-layer store.</summary>
    public static Task<(long NewVersion, Guid OperationId)> AcceptCommandsAsync(this IHotLayerStore store, Guid mapId,
        Guid branchId, IReadOnlyCollection<BaseMapCommand> commands, Guid userId, string role, string connectionId,
        CancellationToken ct) =>
        store is ResilientHotLayerStore resilient
            ? resilient.AcceptCommandsAsync(mapId, branchId, commands, userId, role, connectionId, ct)
            : throw new NotSupportedException("The hot-layer store takes no commands.");

    /// <summary>The user's highest role on one resource (default when no rule grants any).</summary>
    public static async Task<AccessEvaluationDto> GetAccessEvaluation(this IAccessEvaluationService service,
        UserDto user, AccessRuleResourceType resourceType, string resourceId)
    {
        var roles = await service.GetOperationsOnResources(user, resourceType, [resourceId]);
        return new AccessEvaluationDto(user.Id.ToString(), roles.GetValueOrDefault(resourceId), null);
    }

    /// <summary>Streams the answer to <paramref name="onChunk"/> and returns the final response.</summary>
    public static async Task<IntelligenceExecution> ExecuteAsync(this IntelligenceChatOrchestrator orchestrator,
        IntelligenceHubRequest request, ClaimsPrincipal user, string language, Action<IntelligenceStreamChunk> onChunk,
        CancellationToken ct)
    {
        var toolCalls = new List<IntelligenceToolCall>();
        var text = new System.Text.StringBuilder();
        IntelligenceResponse? final = null;
        await foreach (var chunk in orchestrator.ProcessStreamingAsync(new IntelligenceOrchestratorRequest
        {
            SessionId = Guid.Parse(request.SessionId),
            Message = request.Message,
            CurrentUserMessageId = request.UserMessageId,
            UserId = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "",
            UserRole = user.FindFirstValue(ClaimTypes.Role),
            PageId = request.PageContext?.PageId,
            UiCulture = language,
            DiscoveryContextId = request.DiscoveryContextId,
            EntityContext = request.PageContext?.EntityContext,
            Interaction = request.Interaction,
            AttachmentIds = request.AttachmentIds ?? []
        }, ct))
        {
            onChunk(chunk);
            text.Append(chunk.TextDelta);
            if (chunk.Type == IntelligenceStreamType.ToolCallCompleted && chunk.ToolCall is { } call)
                toolCalls.Add(new(call.CallId, AiCallbackType.Message, null));
            final = chunk.FinalResponse ?? final;
        }

        return new(final ?? new IntelligenceResponse { Message = text.ToString() }, toolCalls);
    }

    extension(IntelligenceStreamChunk chunk)
    {
        public bool IsContent => chunk.Type == IntelligenceStreamType.TextDelta;
        public string? Content => chunk.TextDelta;
    }

    extension(IntelligenceHubRequest request)
    {
        /// <summary>The client's UI culture, else the server's.</summary>
        public string ResolvedSiteLanguage => string.IsNullOrWhiteSpace(request.UiCulture)
            ? CultureInfo.CurrentUICulture.Name
            : request.UiCulture;
    }
}
