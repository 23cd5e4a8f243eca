namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Interface for email messages with an additional html part.
    /// The html part must contain a text representation of the html content.
    /// </summary>
    /// <typeparam name="T">Format of the message's attachments. Currently IMailService doesn't support streams, but it does support (base64 encoded) string and byte[]</typeparam>
    public interface IMailHtmlMessage<T> : IMailMessage<T>
    {
        /// <summary>
        /// Subject, correspondents and attachments come from IMailMessage&lt;T&gt;. This interface
        /// adds only the HTML body.
        /// </summary>
        string HtmlBody { get; }
    }
}
