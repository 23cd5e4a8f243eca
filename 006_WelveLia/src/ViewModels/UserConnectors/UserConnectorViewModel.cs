/*
 * Defines the connector fields shared by every kind, with the settings type chosen by the
 * connector kind. The validator covers only the LDAP form. It requires a non-empty Name and Type
 * and requires Settings to be present, so OpenID connectors are not checked by it.
 */
using FluentValidation;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.ViewModels.Interfaces;

namespace WelveLia.ViewModels.UserConnectors;

public abstract class UserConnectorViewModel<T> : IUserConnectorViewModel where T : IConnectorSettingViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsEnabled { get; set; }
    public string Type { get; set; }
    public T Settings { get; set; }
    public int UsersCount { get; set; }
}

public sealed class UserConnectorViewModelValidator : AbstractValidator<UserConnectorViewModel<LdapConnectorSettingViewModel>>
{
    public UserConnectorViewModelValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MinimumLength(1);
        RuleFor(x => x.IsEnabled).NotNull();
        RuleFor(x => x.Type).NotEmpty().MinimumLength(1);
        RuleFor(x => x.Settings).NotNull();
    }
}
