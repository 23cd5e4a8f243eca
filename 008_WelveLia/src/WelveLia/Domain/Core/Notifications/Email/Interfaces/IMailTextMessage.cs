namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Interface for text messages.
    /// </summary>
    /// <typeparam name="T">Format of the message's attachments. Currently IMailService doesn't support streams, but it does support (base64 encoded) string and byte[]</typeparam>
    public interface IMailTextMessage<T> : IMailMessage<T>
    {
        /// <summary>
        /// The plain-text counterpart of IMailHtmlMessage. Both share the IMailMessage&lt;T&gt;
        /// fields.
        /// </summary>
        string TextMessage { get; }
    }
}
