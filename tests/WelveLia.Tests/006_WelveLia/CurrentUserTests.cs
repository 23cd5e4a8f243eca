using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using WelveLia.Infrastructure.Auth;
using Xunit;

namespace WelveLia.Tests.Server;

public class CurrentUserTests
{
    [Fact]
    public async Task MiddlewareSetsTheUserFromTheTokenClaims()
    {
        var id = Guid.NewGuid();
        var user = new CurrentUser();
        var context = new DefaultHttpContext
        {
            // The token carries all roles joined in one Role claim.
            User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Role, "Basic,Admin")], "Bearer"))
        };
        var nextCalled = false;

        await new CurrentUserMiddleware(user).InvokeAsync(context, _ => { nextCalled = true; return Task.CompletedTask; });

        Assert.True(nextCalled);
        Assert.Equal(id, user.GetUserId());
        Assert.True(user.IsInRole("Admin"));
        Assert.False(user.IsInRole("Editor"));
        Assert.Throws<InvalidOperationException>(() => user.SetCurrentUser(new ClaimsPrincipal()));
    }

    [Fact]
    public void AnonymousRequestHasNoUserId() 
    {
        var user = new CurrentUser();
        user.SetCurrentUser(new ClaimsPrincipal(new ClaimsIdentity()));

        Assert.Equal(Guid.Empty, user.GetUserId());
    }
}
