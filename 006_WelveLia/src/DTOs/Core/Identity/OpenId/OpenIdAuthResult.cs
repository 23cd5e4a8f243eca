namespace WelveLia.DTOs.Core.Identity.OpenId;

/// <summary>
/// Результат аутентификации <see cref="OpenIDProvider"/>.
/// </summary>
public readonly struct OpenIdAuthResult
{
    /// <summary>
    /// Адрес для авторизации.
    /// </summary>
    public required string AuthorizationAddress { get; init; }
}
