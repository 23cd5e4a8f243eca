/*
 * Runs a user's message through the guard rails, keyed by user id, and returns a GuardRailResult.
 */
using WelveLia.AI.Models.GuardRail;

namespace WelveLia.AI.Services.GuardRail;

public interface IGuardRailEngine
{
    Task<GuardRailResult> ProcessAsync(
        string userId,
        string userMessage,
        CancellationToken cancellationToken = default);
}
