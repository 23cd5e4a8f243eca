/*
 * Describes one user session: who started it, when, and from which address, client and device.
 */
namespace WelveLia.DTOs.Core.Identity;

public sealed record UserSessionDto
{
    public required Guid SessionId { get; init; }

    public required string UserId { get; init; }

    public required string Username { get; init; }

    public required DateTime StartedAt { get; init; }

    /// <summary>
    /// Nullable yet required, so callers must set it, even to null.
    /// </summary>
    public required DateTime? CompletedAt { get; init; }

    public required string IpAddress { get; init; }

    public required string WebClient { get; init; }

    public required string Device { get; init; }
}
