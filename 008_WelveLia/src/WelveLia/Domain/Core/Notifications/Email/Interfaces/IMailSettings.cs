namespace WelveLia.Domain.Core.Notifications.Email.Interfaces
{
    /// <summary>
    /// Interface with all parameters which can or should be used to send an email.
    /// </summary>
    public interface IMailSettings
    {
        string Server { get; }

        int Port { get; }

        /// <summary>
        /// From, Login and Password are nullable and may stay unset. Server and Port are not
        /// nullable.
        /// </summary>
        ICorrespondent? From { get; }

        string? Login { get; }

        string? Password { get; }

        bool UseSsl { get; }

        bool UseTls { get; }

        bool UseAnonymousAuth { get; }
    }
}
