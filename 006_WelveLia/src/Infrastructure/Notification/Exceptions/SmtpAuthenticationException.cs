/*
 * Exception whose message is the localizer's "AuthSmtpError" text, with the given exception kept
 * as its inner cause.
 */
using Microsoft.Extensions.Localization;

namespace WelveLia.Infrastructure.Notification.Exceptions;

public sealed class SmtpAuthenticationException : Exception
{
    public SmtpAuthenticationException(IStringLocalizer<SharedResource> localizer, Exception innerException)
        : base(localizer["AuthSmtpError"], innerException)
    {
    }
}
