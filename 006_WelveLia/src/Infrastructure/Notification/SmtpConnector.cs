/*
 * Opens a MailKit SMTP connection from SmtpConnectionOptions and then authenticates, unless
 * anonymous authentication is enabled. Connect and authenticate failures are logged and rethrown
 * as SmtpConnectionException or SmtpAuthenticationException wrapping the original. The client is
 * passed in and left connected on return; it is also left open when credentials are missing or
 * authentication fails.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Localization;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared;
using System.Threading;
using WelveLia.Infrastructure.Notification.Exceptions;
using WelveLia.Infrastructure.Notification.Options;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Notification;

internal sealed class SmtpConnector : ISmtpConnector
{
    private ILogger<SmtpConnector> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    public SmtpConnector(ILogger<SmtpConnector> logger, IStringLocalizer<SharedResource> localizer)
    {
        _logger = logger;
        _localizer = localizer;
    }

    public async ValueTask Connect(ISmtpClient smtpClient, SmtpConnectionOptions options, CancellationToken cancellationToken)
    {
        // UseTls wins when both flags are set. StartTls fails the connection if the
        // server offers no STARTTLS.
        var socketOption = options switch
        {
            { UseTls: true } => SecureSocketOptions.StartTls,
            { UseSsl: true } => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.None
        };

        try
        {
            // With neither flag set, SecureSocketOptions.None gives an unencrypted session.
            await smtpClient.ConnectAsync(options.Server, options.Port, socketOption, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            throw new SmtpConnectionException(_localizer, ex);
        }

        // Anonymous mode skips the credential check entirely, so Credentials may be null here.
        if (options.UseAnonymousAuth)
        {
            return;
        }

        // Whitespace-only values count as missing. When this throws, the client is already
        // connected.
        if (string.IsNullOrWhiteSpace(options.Credentials?.Login) || string.IsNullOrWhiteSpace(options.Credentials?.Password))
        {
            throw new InvalidOperationException("The SMTP authentication failed. Use an anonymous authentication " +
                                                "to authenticate without a login and password.");
        }

        try
        {
            // Credentials cannot be null at this point because the check above has passed.
            await smtpClient.AuthenticateAsync(options.Credentials.Login, options.Credentials.Password, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            throw new SmtpAuthenticationException(_localizer, ex);
        }
    }
}
