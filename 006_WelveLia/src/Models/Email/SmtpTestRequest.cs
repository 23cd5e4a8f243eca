/*
 * SMTP server, port, credentials and security flags for a connection test.
 */
namespace WelveLia.Models.Email;

public record SmtpTestRequest(string Server, int Port, string Login, string Password, bool UseSsl, bool UseTls, bool UseAnonymousAuth);
