namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Interface for email participants like sender or recipient.
    /// Must contain a display- and an email-address.
    /// </summary>
    public interface ICorrespondent
    {
        string Name { get; }

        /// <summary>
        /// Address is the mail address itself. Name is only its display part.
        /// </summary>
        string Address { get; }
    }
}
