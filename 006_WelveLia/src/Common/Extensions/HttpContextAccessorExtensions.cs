using Microsoft.AspNetCore.Http;

namespace WelveLia.Common.Extensions;

public static class HttpContextAccessorExtensions
{
    public static string GetHostNameSafe(this IHttpContextAccessor accessor)
    {
        var request = accessor.HttpContext?.Request;
        // Outside a request there is no HttpContext, so an empty string is returned.
        if (request == null)
        {
            return string.Empty;
        }

        return $"{request.Scheme}://{request.Host}";
    }
}
