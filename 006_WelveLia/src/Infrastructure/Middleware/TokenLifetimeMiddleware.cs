/*
 * Handles requests from users who are not ticket users and that carry exactly one Bearer
 * Authorization value. The token is passed to TokenLifetimeService.BlockTokenIfUserNotActive with
 * a flag saying whether its lifetime should be extended. SignalR hub paths get the flag set to
 * false. Every request then continues down the pipeline.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using WelveLia.Services.Core.Audit;
using WelveLia.Shared.Helpers;

namespace WelveLia.Infrastructure.Middleware;

public class TokenLifetimeMiddleware
{
    private readonly RequestDelegate _next;
    private const string BEARER_PREFIX = "Bearer ";

    public TokenLifetimeMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, TokenLifetimeService tokenLifetimeService)
    {
        // The ticket-user check runs first, so TryParseToken never runs for ticket users.
        if (!TicketUserHelper.IsTicketUser(context.User) && TryParseToken(context.Request.Headers.Authorization, out var token))
        {
            var updateLifetime = ShouldExtendTokenLifeTime(context.Request.Path);
            await tokenLifetimeService.BlockTokenIfUserNotActive(token, updateLifetime);
        }

        await _next(context);
    }

    /// <summary>
    /// Worked cases: an empty path gives true, "/api/ActionHub/negotiate" gives false because the
    /// match ignores case, and "/api/items" gives true.
    /// </summary>
    private static bool ShouldExtendTokenLifeTime(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        // Do not extend token lifetime for long-polling requests (SignalR)
        if (path.Contains("/actionhub", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Do not extend token lifetime for TaskMining hub requests (SignalR)
        if (path.Contains("/trhub", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static bool TryParseToken(
        IReadOnlyCollection<string> authHeaders,
        out string token)
    {
        token = null;

        // No Authorization value, or several of them, yields no token.
        if (authHeaders.Count != 1)
        {
            return false;
        }

        var authHeader = authHeaders.First()!;

        // The prefix match is case-sensitive, so "bearer abc" is not parsed.
        if (!authHeader.StartsWith(BEARER_PREFIX))
        {
            return false;
        }

        // "Bearer abc" yields "abc", while "Bearer " alone yields an empty string and the method
        // returns false.
        token = authHeader[BEARER_PREFIX.Length..];

        return !string.IsNullOrEmpty(token);
    }
}
