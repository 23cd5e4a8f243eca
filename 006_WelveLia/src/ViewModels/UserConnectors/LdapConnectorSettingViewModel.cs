using FluentValidation;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.ViewModels.Interfaces;

namespace WelveLia.ViewModels.UserConnectors;

public sealed class LdapConnectorSettingViewModel : IConnectorSettingViewModel
{
    /// <summary>
    /// Active Directory пользователь
    /// </summary>
    public bool IsActiveDirectory { get; set; }

    /// <summary>
    /// Одновременно с массовой загрузкой пользователей загружать данные
    /// </summary>
    public bool UseLazyLoad { get; set; }
    public string Server { get; set; }
    public int Port { get; set; }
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
    /// Сопоставление атрибутов LDAP/Active Directory с именами свойств пользователя
    /// </summary>
    public Dictionary<string, string> EntryAttributes { get; set; }
}

/// <summary>
/// NotEmpty on an int or enum rejects its default value 0. GreaterThan(0) also rejects negative
/// numbers.
/// </summary>
public sealed class LdapConnectorSettingViewModelValidator : AbstractValidator<LdapConnectorSettingViewModel>
{
    public LdapConnectorSettingViewModelValidator()
    {
        RuleFor(x => x.Server).NotEmpty();
        RuleFor(x => x.Port).NotEmpty().GreaterThan(0);
        RuleFor(x => x.User).NotEmpty();
        RuleFor(x => x.Password).NotEmpty();
        RuleFor(x => x.ProtocolVersion).NotEmpty().GreaterThan(0);
        // IsInEnum rejects numeric values that are not defined members of LdapAuthTypeEnum.
        RuleFor(x => x.BindType).NotEmpty().IsInEnum();
        RuleFor(x => x.SearchBase).NotEmpty();
        RuleFor(x => x.Query).NotEmpty();
        RuleFor(x => x.Timeout).NotEmpty().GreaterThan(0);
    }
}
