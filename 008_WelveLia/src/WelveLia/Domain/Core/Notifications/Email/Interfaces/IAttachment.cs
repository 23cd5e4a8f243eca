namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Interface for email attachments.
    /// </summary>
    /// <typeparam name="T">Content of the attachment. Depending on your implemenation it could be (base64 encoded) string, byte[] or stream</typeparam>
    public interface IAttachment<T>
    {
        string Name { get; }

        string ContentType { get; }

        /// <summary>
        /// T must match the message's T, because IMailMessage&lt;T&gt; holds IAttachment&lt;T&gt;.
        /// </summary>
        T File { get; }
    }
}
