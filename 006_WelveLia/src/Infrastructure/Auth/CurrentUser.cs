using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Infrastructure.Auth;

/// <summary>The user of the current request, set once per scope from the token's claims or an id.</summary>
public class CurrentUser : ICurrentUser, ICurrentUserInitializer
{
    private ClaimsPrincipal? _user;
    private Guid _userId = Guid.Empty;

    public Guid GetUserId() =>
        _user?.FindFirstValue(ClaimTypes.NameIdentifier) is { } id ? Guid.Parse(id) : _userId;

    /// <summary>The token carries the roles joined by commas in one Role claim.</summary>
    public bool IsInRole(string role) =>
        _user?.FindAll(ClaimTypes.Role).Any(c => c.Value.Split(',').Contains(role)) == true;

    public void SetCurrentUser(ClaimsPrincipal user)
    {
        if (_user != null) throw new InvalidOperationException("Method reserved for in-scope initialization");
        _user = user;
    }

    public void SetCurrentUserId(string userId)
    {
        if (_userId != Guid.Empty) throw new InvalidOperationException("Method reserved for in-scope initialization");
        if (!string.IsNullOrEmpty(userId)) _userId = Guid.Parse(userId);
    }
}

/// <summary>Hands the request's principal to the scoped CurrentUser.</summary>
public class CurrentUserMiddleware(ICurrentUserInitializer currentUserInitializer) : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        currentUserInitializer.SetCurrentUser(context.User);
        await next(context);
    }
}
