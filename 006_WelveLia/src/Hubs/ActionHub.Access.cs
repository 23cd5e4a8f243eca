using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Hubs;

public partial class ActionHub
{
    private const string cancelledMarker = "Cancelled by user";

    private static class CancellationPolicy
    {
        public static bool IsCanceled(CancellationToken token) => token.IsCancellationRequested;

        public static void ThrowIfCanceled(CancellationToken token) => token.ThrowIfCancellationRequested();
    }

    private static class IntelligenceRateLimitPolicy
    {
        public const string Message = "AI request rate limit exceeded.";
        public const int Reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.InvalidRequest;
    }

    /// <summary>The caller when it holds at least <paramref name="minRole"/> on the map, otherwise null.</summary>
    private async Task<UserDto?> CheckMapAccessAsync(Guid mapId, WelveLia.Shared.Enums.AccessRole minRole)
    {
        var user = new UserDto(Context.User!);
        using var scope = _scopeFactory.CreateScope();
        var accessible = await scope.ServiceProvider.GetRequiredService<IAccessEvaluationService>().IsResourceAccessible(
            user, WelveLia.Shared.Enums.AccessRuleResourceType.Map, minRole, mapId.ToString(), Context.ConnectionAborted);
        return accessible ? user : null;
    }

    /// <summary>The caller's own AI session, or null when it is missing, deleted or someone else's.</summary>
    private async Task<WelveLia.Domain.Gpt.Entities.AiSession?> CheckAiSessionAccessAsync(Guid sessionId)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        try
        {
            return await scope.ServiceProvider.GetRequiredService<WelveLia.Services.AiAssistant.Conversations.AiConversationService>()
                .GetOwnedSessionAsync(sessionId, new UserDto(Context.User!).Id, Context.ConnectionAborted);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }
}
