/*
 * Holds a plain-text email and exposes its body through both the Message and the TextMessage
 * properties.
 */
using WelveLia.Domain.Core.Notifications.Email.Interfaces;

namespace WelveLia.Models.Email;

public record MailTextMessage(
		string Subject,
		string Message,
		ICollection<ICorrespondent> Recipients,
		ICorrespondent Sender = null,
		ICollection<ICorrespondent> CopyRecipients = null,
		ICollection<IAttachment<MemoryStream>> Attachments = null)
	: IMailTextMessage<MemoryStream>
{
	public string Message { get; init; } = Message;

	/// <summary>
	/// Set once from the constructor argument with no init accessor, so a with-expression changing
	/// Message keeps the earlier TextMessage.
	/// </summary>
	public string TextMessage { get; } = Message;

	/// <summary>
	/// A null or omitted argument becomes a fresh empty list.
	/// </summary>
	public ICollection<ICorrespondent> CopyRecipients { get; } = CopyRecipients ?? new List<ICorrespondent>();

	public ICollection<IAttachment<MemoryStream>> Attachments { get; } = Attachments ?? new List<IAttachment<MemoryStream>>();
}
