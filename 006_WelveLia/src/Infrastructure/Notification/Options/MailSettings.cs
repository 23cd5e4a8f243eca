/*
 * Exposes the SMTP server, port, sender, login, password and security flags through IMailSettings
 * as get-only properties.
 */
using WelveLia.Domain.Core.Notifications.Email.Interfaces;

namespace WelveLia.Infrastructure.Notification.Options;

public class MailSettings : IMailSettings
{
    public string Server { get; }
    public int Port { get; }
    public ICorrespondent From { get; }
    public string Login { get; }
    public string Password { get; }
    public bool UseSsl { get; }
    public bool UseTls { get; }
    public bool UseAnonymousAuth { get; }
}
