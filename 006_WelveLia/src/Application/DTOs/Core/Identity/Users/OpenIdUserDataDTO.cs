namespace WelveLia.Application.DTOs.Core.Identity.Users;

// аккаунт пользователя openid
public sealed class OpenIdUserDataDTO
{
    // OIDC user id
    public string Sub { get; set; }

    // логин пользователя
    public string Name { get; set; }

    // полное имя пользователя
    public string DisplayName { get; set; }

    // email пользователя
    public string Email { get; set; }

    /// <summary>
    /// Properties are set after construction and all start as null.
    /// </summary>
    public OpenIdUserDataDTO()
    {
    }
}
