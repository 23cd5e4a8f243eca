/*
 * Immutable settings SmtpConnector reads to connect and authenticate. Server and Port are required
 * at creation, and Credentials may be omitted.
 */
namespace WelveLia.Infrastructure.Notification.Options;

public sealed record SmtpConnectionOptions
{
    public required string Server { get; init; }
    public required int Port { get; init; }
    public bool UseSsl { get; init; }
    public bool UseTls { get; init; }
    public bool UseAnonymousAuth { get; init; }
    public SmtpCredentials Credentials { get; init; }
}
