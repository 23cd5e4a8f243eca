/*
 * License checks over business processes: GetBlockedAsync returns the subset of the given ids that
 * are blocked, and EnsureLicensedAsync checks a single id. CaptureAsync returns a snapshot that is
 * later passed back to LogChangesAsync as its "before" argument, together with the acting user's
 * id.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

public interface IBusinessProcessLicenseAvailability
{
    Task<IReadOnlySet<Guid>> GetBlockedAsync(IReadOnlyCollection<Guid> businessProcessIds, CancellationToken cancellationToken);
    Task EnsureLicensedAsync(Guid businessProcessId, CancellationToken cancellationToken);
    Task<BusinessProcessAvailabilitySnapshot> CaptureAsync(CancellationToken cancellationToken);
    Task LogChangesAsync(BusinessProcessAvailabilitySnapshot before, Guid actorUserId, CancellationToken cancellationToken);
}
