/*
 * Turns a NotificationContext into an HTML mail with a single recipient. The subject and the body
 * are each picked by a switch on context.Description, and the body gets a link to the map page.
 * Both switches match the same Description strings, so a new kind of notification needs a branch
 * in each. An unmatched Description gets an empty subject and the NewComment body. The only
 * recipient is NotifyUser.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.Common.Enums;
using WelveLia.Helpers;
using WelveLia.Models.Email;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared;
using System.Threading;
using WelveLia.Shared.Constants;

namespace WelveLia.Infrastructure.Notification;

public class NotificationMessageBuilder : INotificationMessageBuilder
{
    /// <summary>
    /// Computes the subject and map link first, then the body. Most branches need
    /// context.NotifyUser to be non-null, and so does the recipient line below, which reads it for
    /// every Description.
    /// </summary>
    public async Task<MailHtmlMessage> BuildMailMessageAsync
    (
        NotificationContext context,
        IStringLocalizer<SharedResource> localizer,
        CancellationToken cancellationToken
    )
    {
        var subject = GetEmailSubject(context.Description, localizer, context.ProcessName);
        // The link is built for every Description. The TaskMiningMonitoringAlert branch does not
        // use it and links to HostName + "/taskrecorder" instead.
        var mapLink = Urls.ToMapProcess(context.HostName, context.Identificator, context.IdentificatorValue);
        // The process-event branches are awaited. The access-request and task-mining branches call
        // their builders synchronously.
        var content = context.Description switch
        {
            "MOVED_TO_REVISION" => await MailHtmlMessageBuilder.Nodes.SendToRewriteProcess(context.ProcessName,context.InitiatorUser?.DisplayName, mapLink, localizer),
            "PUBLISHED" => await MailHtmlMessageBuilder.Nodes.ApplyProcess(context.ProcessName, DateTime.UtcNow, context.InitiatorUser?.DisplayName, mapLink, localizer),
            "ADDED_CO_EDITOR" => await MailHtmlMessageBuilder.Nodes.AddedCoEditorProcess(context.ProcessName, context.InitiatorUser?.DisplayName, mapLink, localizer),
            "REMOVED_CO_EDITOR" => await MailHtmlMessageBuilder.Nodes.RemovedCoEditorProcess(context.ProcessName,context.InitiatorUser?.DisplayName, context.InitiatorUser?.DisplayName, mapLink, localizer),
            "ADDED_APPROVER" => await MailHtmlMessageBuilder.Nodes.AddedApproverProcess(context.ProcessName, context.NotifyUser.DisplayName, context.InitiatorUser?.DisplayName, mapLink, localizer),
            "REMOVED_APPROVER" => await MailHtmlMessageBuilder.Nodes.RemovedApproverProcess(context.ProcessName,context.InitiatorUser?.DisplayName, mapLink, localizer),
            "VOTE_GIVEN" => await MailHtmlMessageBuilder.Nodes.VoteGivenProcess(context.ProcessName, context.NotifyUser.DisplayName, context.IsApproved!.Value,context.InitiatorUser?.DisplayName, mapLink, localizer),
            "VOTE_WAITING" => await MailHtmlMessageBuilder.Nodes.VoteWaitingProcess(context.ProcessName, context.NotifyUser.DisplayName, mapLink, localizer),
            nameof(NotificationResult.AccessRequestCreate) => MailHtmlMessageBuilder.Nodes.MapAccessRequestCreated(context.ProcessName, context.InitiatorUser?.DisplayName,  mapLink, localizer, context.Comment),
            nameof(NotificationResult.AccessRequestApprove) => MailHtmlMessageBuilder.Nodes.MapAccessRequestAnswered(context.ProcessName,mapLink, true, localizer),
            nameof(NotificationResult.AccessRequestReject) => MailHtmlMessageBuilder.Nodes.MapAccessRequestAnswered(context.ProcessName, mapLink, false, localizer),
            nameof(NotificationResult.TaskMiningMonitoringAlert) => MailHtmlMessageBuilder.Nodes.TaskMiningMonitoringAlert(context.ErrorMessage, context.ErrorDetail, context.HostName + "/taskrecorder", localizer),
            _ => await MailHtmlMessageBuilder.Nodes.NewComment(context.Comment, context.NotifyUser.DisplayName, context.ProcessName, mapLink, localizer),
        };

        // The array always holds one correspondent, built from NotifyUser's display name and
        // email.
        var correspondents = new[]
        { 
            new MailCorrespondent(context.NotifyUser.DisplayName, context.NotifyUser.Email) 
        };
        return new MailHtmlMessage(subject, content, correspondents);
    }

    /// <summary>
    /// Each known Description maps to a fixed localizer key. The three access-request kinds share
    /// one format: if AccessRequestTitle resolves to T and processName is Orders, the subject is T
    /// "Orders". Any other Description, including comment notifications, gets an empty subject.
    /// </summary>
    private string GetEmailSubject(string description, IStringLocalizer localizer, string processName) 
    {
        return description switch
        {
            "MOVED_TO_REVISION" => localizer["EmailSubject_MovedToRevision"],
            "PUBLISHED" => localizer["EmailSubject_Published"],
            "ADDED_CO_EDITOR" => localizer["EmailSubject_AddedCoEditor"],
            "REMOVED_CO_EDITOR" => localizer["EmailSubject_RemovedCoEditor"],
            "ADDED_APPROVER" => localizer["EmailSubject_AddedApprover"],
            "REMOVED_APPROVER" => localizer["EmailSubject_RemovedApprover"],
            "VOTE_GIVEN" => localizer["EmailSubject_VoteGiven"],
            "VOTE_WAITING" => localizer["EmailSubject_VoteWaiting"],
            nameof(NotificationResult.AccessRequestCreate) => $"{localizer["AccessRequestTitle"]} \"{processName}\"",
            nameof(NotificationResult.AccessRequestApprove) => $"{localizer["AccessRequestTitle"]} \"{processName}\"",
            nameof(NotificationResult.AccessRequestReject) => $"{localizer["AccessRequestTitle"]} \"{processName}\"",
            nameof(NotificationResult.TaskMiningMonitoringAlert) => localizer["TaskMiningMonitoringAlertSubject"],
            _ => string.Empty,
        };
    }
}
