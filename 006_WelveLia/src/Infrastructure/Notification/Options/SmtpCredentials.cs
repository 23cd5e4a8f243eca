/*
 * Login and password SmtpConnector uses when anonymous authentication is off.
 */
namespace WelveLia.Infrastructure.Notification.Options;

public sealed class SmtpCredentials
{
    public string Login { get; set; }
    public string Password { get; set; }
}
