namespace WelveLia.DTOs.Core.Identity.OpenId;

/// <summary>
/// Запрос на обмен кода.
/// </summary>
public readonly struct OpenIdCodeExchangeRequest
{
    /// <summary>
    /// Код авторизации.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Id клиента.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Client secret.
    /// </summary>
    public required string ClientSecret { get; init; }

    /// <summary>
    /// PKCE code verifier / code challenge.
    /// </summary>
    public required string CodeVerifier { get; init; }

    /// <summary>
    /// Url для переадресации.
    /// </summary>
    public required string RedirectUri { get; init; }
}
