using WelveLia.Domain.Core.Identity.Interfaces;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// Settings of an OpenID connector.
/// </summary>
public class OpenIdUserConnectorSetting : IUserConnectorSetting
{
    public int Id { get; set; }
    public UserConnector Connector { get; set; }
    public string Url { get; set; }
    public bool UseForceRedirect { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public Dictionary<string, string>? ClaimsMapping { get; set; }
    public Dictionary<string, string>? EntryAttributes { get; set; }
}
