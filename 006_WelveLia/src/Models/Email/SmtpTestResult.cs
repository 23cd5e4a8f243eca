/*
 * Outcome of an SMTP test, with an optional message.
 */
namespace WelveLia.Models.Email;

public record SmtpTestResult(string? Message = null);
