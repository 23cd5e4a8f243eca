/*
 * Maps user ids to the type and concurrency flag of their active licenses, limited to the given
 * license types, in one database query.
 */
using WelveLia.ViewModels.User;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Resources;
using QLicenseCore;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService : ILicensesService
{
    public async Task<Dictionary<string, LicenseInfoLiteDto>> GetUserIdsLiteActiveLicenseDictionaryAsync(
        IReadOnlyCollection<PMLicenseTypes> allowedLicenseTypes,
        IReadOnlyCollection<string> userIds, CancellationToken cancellationToken)
    {
        // Either empty collection is rejected before any query runs.
        if (userIds.IsEmpty() || allowedLicenseTypes.IsEmpty())
        {
            throw new BusinessValidationException("Invalid parameters");
        }

        // The key is the first related user of each license, and Distinct removes repeated type,
        // flag and user combinations.
        var licenses = GenerateActiveLicensesQuery(_db, _timeProvider)
            .Where(p => p.LicenseStatus == LicenseStatus.Active && allowedLicenseTypes.Contains(p.LicenseType) &&
                        p.UserLicenseRelationships.Any(x => userIds.Contains(x.UserId)))
            .Select(p => new
                { p.LicenseType, p.IsConcurrent, UserId = p.UserLicenseRelationships.First().UserId }).Distinct();

        // ToDictionaryAsync throws if two remaining rows share a UserId, such as one user with two
        // license types.
        var data = await licenses.ToDictionaryAsync(p => p.UserId, o => new LicenseInfoLiteDto(o.LicenseType, o.IsConcurrent),
            cancellationToken);

        return data;
    }
}
