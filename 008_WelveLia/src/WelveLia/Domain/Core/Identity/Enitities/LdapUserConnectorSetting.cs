using WelveLia.Domain.Core.Identity.Interfaces;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// Settings of an LDAP / Active Directory connector.
/// </summary>
public class LdapUserConnectorSetting : IUserConnectorSetting
{
    public int Id { get; set; }
    public UserConnector Connector { get; set; }
    public bool IsActiveDirectory { get; set; }
    public bool UseLazyLoad { get; set; }
    public string Server { get; set; }
    public int Port { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }
    public bool IsSsl { get; set; }
    public bool IsTls { get; set; }
    public int ProtocolVersion { get; set; }
    /// <summary>How the connector binds to the directory (the server's LdapAuthTypeEnum: 10 simple, 90 GSSAPI).</summary>
    public int BindType { get; set; }
    public string SearchBase { get; set; } = "";
    public string Query { get; set; }
    public int Timeout { get; set; }
    public Dictionary<string, string>? EntryAttributes { get; set; }
}
