using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.ViewModels.Interfaces;

namespace WelveLia.ViewModels.UserConnectors;

/// <summary>
/// Combines LDAP and OpenID fields in one input shape.
/// </summary>
public sealed class InputConnectorSettingViewModel : IConnectorSettingViewModel
{
    public string Server { get; set; }
    public int Port { get; set; }
    
    /// <summary>
    /// Active Directory пользователь
    /// </summary>
    public bool IsActiveDirectory { get; set; }
    
    /// <summary>
    /// Одновременно с массовой загрузкой пользователей загружать данные
    /// </summary>
    public bool UseLazyLoad { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }

    /// <summary>
    /// Использовать защищенный SSL
    /// </summary>
    public bool IsSsl { get; set; }

    /// <summary>
    /// Использовать защищенный TLS
    /// </summary>
    public bool IsTls { get; set; }

    /// <summary>
    /// Версия протокола для LDAP
    /// </summary>
    public int ProtocolVersion { get; set; }
    
    public LdapAuthTypeEnum BindType { get; set; }

    /// <summary>
    /// Определяет, где LDAP начинает поиск
    /// </summary>
    public string SearchBase { get; set; }
    public string Query { get; set; }
    
    /// <summary>
    /// Время ожидания ответа от LDAP
    /// </summary>
    public int Timeout { get; set; }
    /// <summary>
    /// Url, UseForceRedirect, ClientId, ClientSecret and ClaimsMapping match
    /// OpenIdConnectorSettingViewModel. The fields above match LdapConnectorSettingViewModel.
    /// </summary>
    public string Url { get; set; }
    public bool UseForceRedirect { get; set; }

    public string ClientId { get; set; }
    public string ClientSecret { get; set; }

    /// <summary>
    /// Сопоставление атрибутов LDAP/Active Directory с именами свойств пользователя
    /// </summary>
    public Dictionary<string, string> EntryAttributes { get; set; }

    public Dictionary<string, string> ClaimsMapping { get; set; }
}
