/*
 * Connects a supplied MailKit SMTP client using the given SMTP connection options.
 */
using MailKit.Net.Smtp;
using WelveLia.Infrastructure.Notification.Options;

namespace WelveLia.Services.Interfaces.Core.Notification;

public interface ISmtpConnector
{
    ValueTask Connect(ISmtpClient smtpClient, SmtpConnectionOptions options, CancellationToken cancellationToken);
}
