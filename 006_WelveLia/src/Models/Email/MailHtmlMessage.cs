/*
 * Holds an HTML email with its subject, body, recipients and an optional sender, copy recipients
 * and in-memory attachments.
 */
using WelveLia.Domain.Core.Notifications.Email.Interfaces;

namespace WelveLia.Models.Email;

public record MailHtmlMessage(
		string Subject,
		string HtmlBody,
		ICollection<ICorrespondent> Recipients,
		ICorrespondent Sender = default,
		ICollection<ICorrespondent> CopyRecipients = default,
		ICollection<IAttachment<MemoryStream>> Attachments = default)
	: IMailHtmlMessage<MemoryStream>
{
	/// <summary>
	/// When the argument is null or omitted, each instance gets its own new empty list, so callers
	/// can add to it.
	/// </summary>
	public ICollection<ICorrespondent> CopyRecipients { get; } = CopyRecipients ?? new List<ICorrespondent>();

	public ICollection<IAttachment<MemoryStream>> Attachments { get; } = Attachments ?? new List<IAttachment<MemoryStream>>();
}
