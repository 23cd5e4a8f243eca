/*
 * Exception whose message is the localizer's "ConnectToSmtpError" text, with the given exception
 * kept as its inner cause.
 */
using Microsoft.Extensions.Localization;

namespace WelveLia.Infrastructure.Notification.Exceptions;

public sealed class SmtpConnectionException : Exception
{
    public SmtpConnectionException(IStringLocalizer<SharedResource> localizer, Exception innerException)
        : base(localizer["ConnectToSmtpError"], innerException)
    {
    }   
}
