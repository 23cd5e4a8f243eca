/*
 * Fills in and completes avatar URLs on DTOs. An empty URL can be taken from the external login's
 * avatar claim, and a relative path is turned into an absolute URL using the current request's
 * scheme and host.
 */
using WelveLia.Application.DTOs.Core.Identity;
using Microsoft.AspNetCore.Http;

namespace WelveLia.Common.Extensions;

public static class AvatarUrlExtensions
{
    public static T EnrichAvatarUrlWithHost<T>(this T dto, HttpContext context)
        where T : IHasAvatarUrl
    {
        if (context is not null && !string.IsNullOrWhiteSpace(dto.AvatarUrl) && !dto.AvatarUrl.StartsWith("http"))
        {
            dto.AvatarUrl = $"{context.Request.Scheme}://{context.Request.Host}/{dto.AvatarUrl}";
        }

        return dto;
    }
    
    private const string VK_ID_CLAIM = "urn:vkid:avatar:link";
    private const string YANDEX_ID_CLAIM = "urn:yandexid:avatar:link";

    public static T SetAvatarUrlByClaimsIfEmpty<T>(this T dto, HttpContext context)
        where T : IHasAvatarUrl
    {
        if (string.IsNullOrWhiteSpace(dto.AvatarUrl))
        {
            // The first claim of either type wins, and when neither is present AvatarUrl is set to
            // null.
            dto.AvatarUrl = context.User.Claims
                .FirstOrDefault(x => x.Type is VK_ID_CLAIM or YANDEX_ID_CLAIM)?.Value;
        }

        return dto;
    }
}
