using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using WelveLia.DTOs.Core.Identity.OpenId;

namespace WelveLia.Infrastructure.Auth;

/// <summary>
/// One OpenID provider at <c>url</c>: its discovery document, the authorization-code exchange, the
/// end of a session by its refresh token, and a connection check.
/// </summary>
public sealed class OpenIdClient(HttpClient http, string url)
{
    private const string Discovery = ".well-known/openid-configuration";

    public ConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager { get; } = new(
        url.Contains(Discovery) ? url : url.TrimEnd('/') + "/" + Discovery,
        new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(http));

    public async Task<OpenIdConnectMessage> ExchangeCodeAsync(OpenIdCodeExchangeRequest request, CancellationToken cancellationToken = default)
    {
        var config = await ConfigurationManager.GetConfigurationAsync(cancellationToken);
        return new OpenIdConnectMessage(await PostAsync(config.TokenEndpoint, new()
        {
            ["grant_type"] = "authorization_code", ["code"] = request.Code, ["client_id"] = request.ClientId,
            ["client_secret"] = request.ClientSecret, ["code_verifier"] = request.CodeVerifier, ["redirect_uri"] = request.RedirectUri
        }, cancellationToken));
    }

    public async Task EndSessionAsync(OpenIdEndSessionRequest request, CancellationToken cancellationToken = default)
    {
        var config = await ConfigurationManager.GetConfigurationAsync(cancellationToken);
        await PostAsync(config.EndSessionEndpoint, new()
        {
            ["client_id"] = request.ClientId, ["client_secret"] = request.ClientSecret, ["refresh_token"] = request.RefreshToken
        }, cancellationToken);
    }

    /// <summary>The provider answers when its discovery document can be read.</summary>
    public async Task<ConnectionCheckResult> CheckConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await ConfigurationManager.GetConfigurationAsync(cancellationToken);
            return new ConnectionCheckResult(true);
        }
        catch (Exception e)
        {
            return new ConnectionCheckResult(false, e.InnerException?.Message ?? e.Message);
        }
    }

    private async Task<string> PostAsync(string endpoint, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{endpoint}: {(int)response.StatusCode} {body}", null, response.StatusCode);
        return body;
    }
}

public static class OpenIdClientExtensions
{
    /// <summary>A client on the "OpenId" named HttpClient that AddAuth registers.</summary>
    public static OpenIdClient CreateOpenIdClient(this IHttpClientFactory factory, string url) =>
        new(factory.CreateClient("OpenId"), url);
}
