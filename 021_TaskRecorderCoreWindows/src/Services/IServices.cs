namespace TaskRecorder.Core.Windows.Services;

/// <summary>
/// Follows the system's power events while registered.
/// </summary>
public interface ISystemEventsService
{
    void RegisterSystemEvents();
    void UnregisterSystemEvents();
}

/// <summary>
/// The current user's SID and directory GUID.
/// </summary>
public interface ILdapUserService
{
    string GetUserSid();
    string? GetUserIdentificator();
}
