using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Caching.Distributed;

namespace WelveLia.Infrastructure.Auth;

/// <summary>Keeps OpenID error descriptions for a while under a new id the login page can ask for.</summary>
public class OpenIdErrorDescriptionStore(IDistributedCache cache)
{
    private static string Key(Guid id) => $"openid-error:{id}";

    public async Task<Guid> AddAsync(string description, CancellationToken cancellationToken = default)
    {
        var id = Guid.NewGuid();
        await cache.SetStringAsync(Key(id), description,
            new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10) }, cancellationToken);
        return id;
    }

    public Task<string?> GetAsync(Guid errorId, CancellationToken cancellationToken = default) =>
        cache.GetStringAsync(Key(errorId), cancellationToken);
}

/// <summary>Turns a failed OpenID login into a redirect to the login page with the stored error's id.</summary>
public class OpenIdExceptionFilter(OpenIdErrorDescriptionStore store) : IAsyncExceptionFilter
{
    public async Task OnExceptionAsync(ExceptionContext context)
    {
        var errorId = await store.AddAsync(context.Exception.Message, context.HttpContext.RequestAborted);
        context.Result = new RedirectResult(QueryHelpers.AddQueryString("/login",
            new Dictionary<string, string?> { ["source"] = "openid", ["errorId"] = errorId.ToString() }));
        context.ExceptionHandled = true;
    }
}

/// <summary>Throws the OpenID server's error_description (or body) when it answers with an error status.</summary>
public class OpenIdErrorsHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode) return response;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        string? description = null;
        try
        {
            using var json = JsonDocument.Parse(body);
            description = (json.RootElement.TryGetProperty("error_description", out var d) ? d
                : json.RootElement.TryGetProperty("error", out var e) ? e : default).ToString();
        }
        catch (JsonException) { }
        throw new HttpRequestException(string.IsNullOrEmpty(description) ? body : description, null, response.StatusCode);
    }
}
