using Microsoft.AspNetCore.Http;

namespace WelveLia.Common.Extensions;

public static class HttpResponseExtensions
{
    /// <summary>
    /// Writes the refresh token into an HttpOnly, Secure, SameSite=Lax cookie that covers the whole
    /// site.
    /// </summary>
    public static void AppendRefreshTokenCookie(this IResponseCookies cookies, string refreshToken)
    {
        cookies.Append(
                "RefreshToken",
                refreshToken,
                new CookieOptions
                {
                    Path = "/",
                    Secure = true,
                    HttpOnly = true,
                    IsEssential = true,
                    Expires = DateTime.Now.AddDays(7),
                    SameSite = SameSiteMode.Lax,
                });
    }
}
