/*
 * OpenID connector settings: the provider URL, a forced-redirect flag, client credentials, and a
 * mapping of claim names.
 */
using Microsoft.IdentityModel.Tokens;
using WelveLia.ViewModels.Interfaces;

namespace WelveLia.ViewModels.UserConnectors;

public sealed class OpenIdConnectorSettingViewModel : IConnectorSettingViewModel
{
    public string Url { get; set; }
    public bool UseForceRedirect { get; set; }
        
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }

    public Dictionary<string, string> ClaimsMapping { get; set; }
}
