/*
 * Binds the generic connector base to OpenID settings and adds no members.
 */
namespace WelveLia.ViewModels.UserConnectors;

public class OpenIdUserConnectorViewModel : UserConnectorViewModel<OpenIdConnectorSettingViewModel>
{
}
