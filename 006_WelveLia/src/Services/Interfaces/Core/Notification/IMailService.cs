using System.IO;
using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Infrastructure.Notification.Options;
using WelveLia.Models.Email;

namespace WelveLia.Services.Interfaces.Core.Notification;

/// <summary>
/// TrySendMailAsync reports failure through its bool but can still throw SmtpConnectorException on
/// connection errors, so callers need both a result check and a catch.
/// </summary>
public interface IMailService
{
    /// <summary>
    /// Attempts to send an email message asynchronously.
    /// </summary>
    /// <param name="textMessage">The message to be sent.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if the message was sent successfully, otherwise false.</returns>
    /// <exception cref="SmtpConnectorException">Thrown when there is an SMTP connection error.</exception>
    Task<bool> TrySendMailAsync(IMailMessage<MemoryStream> textMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests SMTP connection and auth with provided options.
    /// </summary>
    /// <param name="options">SMTP connection options for test.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<SmtpTestResult> CheckConnectAndAuthorizationSmtp(SmtpConnectionOptions options, CancellationToken cancellationToken);
}
