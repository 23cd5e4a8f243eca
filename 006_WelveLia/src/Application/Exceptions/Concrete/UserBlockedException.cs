/*
 * Carries the blocked user's id, when the block ends and the minutes left.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete;

public sealed class UserBlockedException : BusinessException
{
    public string UserId { get; init; }

    public DateTime BlockedUntil { get; init; }

    public int BlockExpiredMinutes { get; init; }

    public UserBlockedException(DateTime blockedUntil, string userId)
    {
        BlockedUntil = blockedUntil;
        // Compared against UtcNow, so blockedUntil must be UTC. The result is truncated, then one
        // is added: 4.5 minutes left gives 5, and -2.5 gives -1.
        BlockExpiredMinutes = (int)blockedUntil.Subtract(DateTime.UtcNow).TotalMinutes + 1;
        UserId = userId;
    }
}
