namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Base interface for email messages
    /// </summary>
    /// <typeparam name="T">Format of the message's attachments. Currently IMailService doesn't support streams, but it does support (base64 encoded) string and byte[]</typeparam>
    public interface IMailMessage<T>
    {
        string Subject { get; }

        ICorrespondent Sender { get; }

        /// <summary>
        /// Recipients and CopyRecipients are collections, so a message may have several or none of
        /// each. Sender is single.
        /// </summary>
        ICollection<ICorrespondent> Recipients { get; }

        ICollection<ICorrespondent> CopyRecipients { get; }

        ICollection<IAttachment<T>> Attachments { get; }
    }
}
