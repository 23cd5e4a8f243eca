/*
 * LDAP connector view model that adds schedule settings to the generic base.
 */
namespace WelveLia.ViewModels.UserConnectors;

public sealed class LdapUserConnectorViewModel : UserConnectorViewModel<LdapConnectorSettingViewModel>
{
    public CronSettingsRequest CronSettings { get; set; }
}
