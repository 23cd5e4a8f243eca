/*
 * Builds one upload history across three license tables by loading user, monitor and
 * process-mining licenses in turn. Each row is tagged with its product type and a display label,
 * and the results are merged with the newest upload first.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Enums;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces.Core.Licensing;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService : ILicensesService
{
    public async Task<LicenseUploadHistory[]> GetLicenseHistoryAsync()
    {
        // Queries are awaited one after another because a single DbContext runs only one operation
        // at a time.
        var userLicenses = await dbContext
            .UserLicenses
            .Select(x => new LicenseUploadHistory
            {
                LicenseId = x.Id,
                ProductType = ProductType.PS,
                LicenseType = x.LicenseType.GetEnumDescriptionOrName(),
                UploadDate = x.CreatedOn,
                ExpirationDate = x.EndDate
            })
            .ToArrayAsync();

        // Monitor licenses are labelled by type: those whose description or name is exactly
        // "Light" get the first fixed label, and all others get the second.
        var monitorLicenses = await dbContext
            .MonitorLicenses
            .Select(x => new LicenseUploadHistory
            {
                LicenseId = x.Id,
                ProductType = ProductType.TM,
                LicenseType = x.Type.GetEnumDescriptionOrName() == "Light" ? "Диалоговый " : "Фоновый",
                UploadDate = x.CreatedOn,
                ExpirationDate = x.EndDate
            })
            .ToArrayAsync();

        var prLicenses = await dbContext
            .ProcessMiningLicenses
            .Select(x => new LicenseUploadHistory
            {
                LicenseId = x.Id,
                ProductType = ProductType.PM,
                LicenseType = x.LicenseType.GetEnumDescriptionOrName(),
                UploadDate = x.CreatedOn,
                ExpirationDate = x.EndDate
            })
            .ToArrayAsync();

        // OrderByDescending is stable, so rows with equal upload dates keep the concatenation
        // order of user, then monitor, then process-mining.
        var history = userLicenses.Concat(monitorLicenses).Concat(prLicenses).OrderByDescending(l => l.UploadDate).ToArray();
        return history;
    }
}
