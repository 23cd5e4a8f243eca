using System.Net;
using Microsoft.Extensions.Localization;

namespace WelveLia.Helpers;

/// <summary>
/// Notification kinds whose names are also notification descriptions.
/// </summary>
public enum NotificationResult
{
    AccessRequestCreate,
    AccessRequestApprove,
    AccessRequestReject,
    TaskMiningMonitoringAlert
}

/// <summary>
/// HTML mail bodies: a heading from the subject's resource key, then the callers' own data, one
/// paragraph each (HTML-encoded; empty values left out), and the link.
/// </summary>
public static class MailHtmlMessageBuilder
{
    private static string Html(string? heading, string? link, params string?[] lines) =>
        $"<html><body>{(string.IsNullOrEmpty(heading) ? "" : $"<h3>{WebUtility.HtmlEncode(heading)}</h3>")}"
        + string.Concat(lines.Where(l => !string.IsNullOrEmpty(l)).Select(l => $"<p>{WebUtility.HtmlEncode(l)}</p>"))
        + (string.IsNullOrEmpty(link) ? "" : $"<p><a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a></p>")
        + "</body></html>";

    public static class Nodes
    {
        public static Task<string> SendToRewriteProcess(string processName, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_MovedToRevision"], link, processName, initiator));

        public static Task<string> ApplyProcess(string processName, DateTime date, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_Published"], link, processName, date.ToString("u"), initiator));

        public static Task<string> AddedCoEditorProcess(string processName, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_AddedCoEditor"], link, processName, initiator));

        public static Task<string> RemovedCoEditorProcess(string processName, string? coEditor, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_RemovedCoEditor"], link, processName, coEditor, initiator));

        public static Task<string> AddedApproverProcess(string processName, string? approver, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_AddedApprover"], link, processName, approver, initiator));

        public static Task<string> RemovedApproverProcess(string processName, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_RemovedApprover"], link, processName, initiator));

        public static Task<string> VoteGivenProcess(string processName, string? voter, bool isApproved, string? initiator, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_VoteGiven"], link, processName, voter,
                localizer[isApproved ? "ApprovalVoteRecorded_Approved" : "ApprovalVoteRecorded_Denied"], initiator));

        public static Task<string> VoteWaitingProcess(string processName, string? voter, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["EmailSubject_VoteWaiting"], link, processName, voter));

        public static string MapAccessRequestCreated(string processName, string? requester, string link, IStringLocalizer localizer, string? comment) =>
            Html(localizer["AccessRequestTitle"], link, processName, requester, comment);

        public static string MapAccessRequestAnswered(string processName, string link, bool approved, IStringLocalizer localizer) =>
            Html(localizer["AccessRequestTitle"], link, processName,
                (approved ? NotificationResult.AccessRequestApprove : NotificationResult.AccessRequestReject).ToString());

        public static string TaskMiningMonitoringAlert(string? errorMessage, string? errorDetail, string link, IStringLocalizer localizer) =>
            Html(localizer["TaskMiningMonitoringAlertSubject"], link, errorMessage, errorDetail);

        public static Task<string> NewComment(string? comment, string? author, string processName, string link, IStringLocalizer localizer) =>
            Task.FromResult(Html(localizer["NewComment"], link, processName, author, comment));
    }

    public static class PasswordReset
    {
        /// <summary>The reset mail: subject, the template text, the link under the button text, the footer.</summary>
        public static Task<string> Build(string resetLink, string subject, string messageTemplate, string buttonText, string footerText) =>
            Task.FromResult(Html(subject, null, messageTemplate)
                .Replace("</body>", $"<p><a href=\"{WebUtility.HtmlEncode(resetLink)}\">{WebUtility.HtmlEncode(buttonText)}</a></p><p>{WebUtility.HtmlEncode(footerText)}</p></body>"));
    }
}
