namespace WelveLia.ViewModels.Interfaces;

/// <summary>
/// Marks the settings shape of a user connector (LDAP, OpenID or the combined input form).
/// </summary>
public interface IConnectorSettingViewModel
{
}
