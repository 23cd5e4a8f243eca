/*
 * Process mining license contract: validates a license string for a product type, reports usage by
 * type, lists licenses as read-only DTOs, and counts the active ones.
 */
using WelveLia.Domain.Core.Licensing.Enums;
using WelveLia.DTOs.Core.Licenses;
using WelveLia.ViewModels;
using QLicenseCore;

namespace WelveLia.Services.Interfaces.Core.Licensing;

public interface IPMLicensesService
{
    LicenseInfo ValidateUserLicenseProcessMining(string license, ProductType productType);
    Task<List<LicenseUsageViewModel>> GetProcessMiningLicenseUsageByTypes();
    Task<IReadOnlyList<ProcessMiningLicenseDto>> GetLicensesAsync(CancellationToken cancellationToken);
    Task<int> CountActiveAsync(CancellationToken cancellationToken);
}
