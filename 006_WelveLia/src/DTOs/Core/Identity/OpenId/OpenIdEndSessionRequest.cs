namespace WelveLia.DTOs.Core.Identity.OpenId;

/// <summary>
/// Параметры завершения сессии в провайдере OpenId.
/// </summary>
public readonly struct OpenIdEndSessionRequest
{
    /// <summary>
    /// ClientId для идентификации приложения на сервере.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// Client Secret для подтверждения прав на удаление сессии.
    /// </summary>
    public required string ClientSecret { get; init; }

    /// <summary>
    /// Refresh токен для завершения текущей сессии.
    /// </summary>
    public required string RefreshToken { get; init; }
}
