using Microsoft.AspNetCore.Http;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.SerializationTypes;
using WelveLia.Shared.Operations;
using WelveLia.ViewModels;
using WelveLia.ViewModels.User;
using WelveLia.ViewModels.License;
using QLicenseCore;

namespace WelveLia.Services.Interfaces.Core.Licensing;

/// <summary>
/// Service for managing licenses.
/// </summary>
public interface ILicensesService
{
    /// <summary>
    /// Validates the user license.
    /// </summary>
    LicenseInfo ValidateUserLicense(string license);

    /// <summary>
    /// Checks user licenses validity.
    /// </summary>
    Task CheckUserLicensesValidity();

    /// <summary>
    /// Gets license usage by types.
    /// </summary>
    Task<List<LicenseUsageViewModel>> GetLicenseUsageByTypes();

    /// <summary>
    /// Retrieves details about active licenses and identifies which users are connected to them.
    /// </summary>
    /// <param name="cancellationToken">Token for cancelling the asynchronous operation.</param>
    /// <returns>
    /// A list of users corresponding to each license between the active user licenses.
    /// </returns>
    Task<List<UserWithLicenseViewModel>> GetLicenseDetails(CancellationToken cancellationToken);
    /// <summary>
    /// Assigns licType to each listed user in one call. It takes no CancellationToken, so the
    /// caller cannot stop it once it has started. User ids here are strings, like everywhere else
    /// in this service.
    /// </summary>
    Task LicenseAllocationToUsersList(List<string> usersId, PMLicenseTypes licType);

    /// <summary>Takes every licence off the given users, back to the pool.</summary>
    Task LicenseCollector(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Affects only concurrent licences, as the name states. Here the CancellationToken is last and
    /// optional. UploadLicenseAsync instead puts its required token before the needOneProLicense
    /// and needAttachAdminLicense flags, so positional calls there must supply the token first.
    /// GetUserLicenseInfos returns a dictionary keyed by the same string user ids it receives.
    /// </summary>
    Task CollectIfConcurrent(string userId, string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures that each user has any license.
    /// </summary>
    Task CheckOrAllocate(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Collects all concurrent licenses.
    /// </summary>
    Task CollectAllConcurrentLicenses();

    /// <summary>
    /// Checks user licenses validity.
    /// </summary>
    Task<bool> CheckUserLicensesExperation();

    /// <summary>
    /// Gets user license activation history records.
    /// </summary>
    Task<List<LicenseActivationHistoryDetailed>> GetUserLicenseActivationHistoryRecords(string userId);

    /// <summary>
    /// Sets license to admin user if have no license.
    /// </summary>
    Task<IOperationResult> SetAdminLicense();

    /// <summary>
    /// Checks if admin group users have license.
    /// </summary>
    Task<bool> CheckLicensesForAdminGroup();

    /// <summary>
    /// Uploads and saves license file.
    /// </summary>
    /// <param name="licenseFile">License file.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="needOneProLicense">Mark the uploaded license as required to have at least one PRO-license.</param>
    /// <param name="needAttachAdminLicense">Mark the uploaded license as required to have a license on admin user.</param>
    /// <returns>Status of license file import.</returns>
    Task<LicenseUploadResult> UploadLicenseAsync(
        IFormFile licenseFile,
        CancellationToken cancellationToken,
        bool needOneProLicense = false,
        bool needAttachAdminLicense = false
    );

    /// <summary>
    /// Gets license uploading history.
    /// </summary>
    Task<LicenseUploadHistory[]> GetLicenseUploadHistoryRecords();

    /// <summary>
    /// Quickly checks the pro licenses for the availability of any active licenses.
    /// </summary>
    Task<bool> HasAdminAnyProLicense(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a lightweight snapshot of license information for specified users.
    /// </summary>
    /// <remarks>The result includes information about each user's assigned license, associated license
    /// user, and the flags indicating whether the user has any license or is an admin license holder. This method
    /// optimizes for performance and may not include all available license details.</remarks>
    /// <param name="userIds">A read-only collection of user identifiers for which to retrieve license information. Cannot be null.</param>
    /// <param name="allowedLicenseTypes">A read-only collection specifying which license types are considered when determining license assignments. Cannot be null.</param>
    /// <param name="cancellationToken">A token used to cancel the asynchronous operation if needed.</param>
    /// <returns>A dictionary mapping each user ID to a <see cref="LicenseInfoLiteDto"/> containing their license details.</returns>
    Task<Dictionary<string, LicenseInfoLiteDto>> GetUserLicenseInfos(
        IReadOnlyCollection<string> userIds,
        IReadOnlyCollection<PMLicenseTypes> allowedLicenseTypes,
        CancellationToken cancellationToken = default);
}
