/*
 * Builds an HTML mail message from a notification context, taking its text from the supplied
 * shared-resource localizer.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Models.Email;

namespace WelveLia.Services.Interfaces.Core.Notification;

public interface INotificationMessageBuilder
{
    Task<MailHtmlMessage> BuildMailMessageAsync(
        NotificationContext context,
        IStringLocalizer<SharedResource> localizer,
        CancellationToken cancellationToken);
}
