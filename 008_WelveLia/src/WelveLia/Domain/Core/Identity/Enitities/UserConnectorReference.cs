namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// Records that a user was imported through a connector.
/// </summary>
public class UserConnectorReference
{
    public int Id { get; set; }
    public string UserId { get; set; }
    public WelveLia.Infrastructure.Identity.ApplicationUser User { get; set; }
    public UserConnector Connector { get; set; }
}
