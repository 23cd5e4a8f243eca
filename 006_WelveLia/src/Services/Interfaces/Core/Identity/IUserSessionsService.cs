using WelveLia.Common.Interfaces;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Models.Requests;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// Session ids are Guids, while user ids are strings. GetUserActiveSession may return null when the
/// user has no active session. Active and completed listings share one request type.
/// </summary>
public interface IUserSessionsService : IScopedService
{
    /// <summary>
    /// Retrieves a list of all active user sessions.
    /// </summary>
    Task<UserSessionsResponse> GetActiveSessions(UserSessionsRequest request, CancellationToken cancelToken);

    /// <summary>
    /// Retrieves a list of all completed user sessions.
    /// </summary>
    Task<UserSessionsResponse> GetCompletedSessions(UserSessionsRequest request, CancellationToken cancelToken);

    /// <summary>
    /// Terminates the specified user session by its unique identifier.
    /// </summary>
    Task TerminateSession(Guid sessionId, CancellationToken cancelToken);

    /// <summary>
    /// Retrieves the active session for the specified user ID.
    /// </summary>
    Task<UserSessionDto?> GetUserActiveSession(string userId, CancellationToken cancelToken);
}
