/*
 * Scoped check of whether a claims principal holds an access role on one business process. A
 * second variant performs the same check while ignoring licensing.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcesses;

public interface IBusinessProcessAccessGuard : IScopedService
{
    Task<bool> HasAccessAsync(System.Security.Claims.ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken);
    Task<bool> HasAccessIgnoringLicenseAsync(System.Security.Claims.ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken);
}
