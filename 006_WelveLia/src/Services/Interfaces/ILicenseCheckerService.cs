/*
 * Declares license checks on string user ids: testing one license type, reading a user's nullable
 * license type, and filtering ids.
 */
using QLicenseCore;

namespace WelveLia.Services.Interfaces;

public interface ILicenseCheckerService
{
    Task<bool> IsLicensed(string userId, PMLicenseTypes licenseType);
    
    Task<PMLicenseTypes?> GetUserLicenseAsync(string userId, CancellationToken cancellationToken);

    Task<string[]> FilterProLicensedUserIds(params string[] userIds);
}
