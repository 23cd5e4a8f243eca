/*
 * Sends a notice for one user id when that user's link changes.
 */
namespace WelveLia.AI.Services.Identity;

public interface IIdentityResolutionNotifier
{
    Task NotifyMyLinkChangedAsync(Guid userId, CancellationToken cancellationToken);
}
