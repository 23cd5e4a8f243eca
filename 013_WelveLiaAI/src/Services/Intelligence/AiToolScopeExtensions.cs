/*
 * Opens an async DI scope and copies the caller's session user id and role into the scope's own
 * AiSessionUserContext, so services resolved in that scope see the same user.
 */
using Microsoft.Extensions.DependencyInjection;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Creates DI scopes that preserve the current AI session user for tool executors.</summary>
public static class AiToolScopeExtensions
{
    public static AsyncServiceScope CreateAiToolAsyncScope(this IServiceProvider serviceProvider)
    {
        var outerScope = serviceProvider.CreateAsyncScope();
        var sessionUser = serviceProvider.GetService<AiSessionUserContext>();
        // With no non-empty caller id, nothing is copied.
        if (sessionUser is { HasUser: true, UserId: { } userId })
        {
            outerScope.ServiceProvider
                .GetRequiredService<AiSessionUserContext>()
                .Set(userId, sessionUser.UserRole);
        }

        return outerScope;
    }
}
