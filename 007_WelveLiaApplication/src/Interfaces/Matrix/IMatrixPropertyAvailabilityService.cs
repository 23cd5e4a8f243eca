/*
 * Declares property availability checks for a matrix on behalf of a user. ResolveAllAsync returns
 * a possibly null issue for each int key. DetermineBlockedReasonAsync returns one possibly null
 * issue.
 */
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.Matrix;

public interface IMatrixPropertyAvailabilityService
{
    /// <summary>
    /// Matrix is written fully qualified because here the simple name would resolve to the
    /// enclosing Interfaces.Matrix namespace.
    /// </summary>
    Task<Dictionary<int, PropertyAvailabilityIssue?>> ResolveAllAsync(
        WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix matrix,
        UserDto user,
        CancellationToken cancellationToken);

    Task<PropertyAvailabilityIssue?> DetermineBlockedReasonAsync(
        WelveLia.Domain.ProcessModeling.Entities.Matrix.Matrix matrix,
        UserDto user,
        CancellationToken cancellationToken);
}
