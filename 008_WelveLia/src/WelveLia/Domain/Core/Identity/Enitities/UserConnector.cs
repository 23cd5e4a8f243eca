using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// A source of users (LDAP or OpenID) that can be switched on or off.
/// </summary>
public class UserConnector
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public UserConnectorType Type { get; set; }
    public UserConnectorLoadScheduler? LoadScheduler { get; set; }
}
