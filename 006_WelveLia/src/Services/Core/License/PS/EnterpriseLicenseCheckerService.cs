/*
 * Answers license questions for a user from the relationship rows in the database context, by
 * building a license-type filter expression and running it as an EF Core query against that user's
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using QLicenseCore;

namespace WelveLia.Services.Core.License.PS;

public class EnterpriseLicenseCheckerService : ILicenseCheckerService
{
    private readonly PSDatabaseContext _dbContext;

    public EnterpriseLicenseCheckerService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Returns true if any of the user's relationship rows passes the filter from
    /// FilterByLicenseType, so one valid row among several is enough.
    /// </summary>
    public async Task<bool> IsLicensed(string userId, PMLicenseTypes licenseType)
    {
        var licensed = await _dbContext.UserLicenseRelationships
            .Where(p => p.UserId == userId)
            .AnyAsync(FilterByLicenseType(licenseType));

        return licensed;
    }

    /// <summary>
    /// Takes the first matching row with no ordering and no EndDate check, so an expired license
    /// can be returned; null if the user has no rows.
    /// </summary>
    public async Task<PMLicenseTypes?> GetUserLicenseAsync(string userId, CancellationToken cancellationToken)
    {
        var userLicense = await _dbContext.UserLicenseRelationships
            .Where(p => p.UserId == userId)
            .Include(p => p.UserLicense)
            .FirstOrDefaultAsync(cancellationToken);

        return userLicense?.UserLicense?.LicenseType;
    }

    public async Task<string[]> FilterProLicensedUserIds(params string[] userIds)
    {
        return await Task.FromResult(Array.Empty<string>());
    }

    private static System.Linq.Expressions.Expression<Func<UserLicenseRelationship, bool>> FilterByLicenseType(PMLicenseTypes licenseType)
    {
        // The enum's default value throws. A Pro request also accepts Enterprise, while other
        // types need an exact match; an EndDate equal to now counts as expired.
        return licenseType switch
        {
            default(PMLicenseTypes) => throw new ArgumentException("Invalid license type"),
            PMLicenseTypes.Pro => p => 
                (p.UserLicense.LicenseType == PMLicenseTypes.Pro || p.UserLicense.LicenseType == PMLicenseTypes.Enterprise) &&
                p.UserLicense.EndDate > DateTime.UtcNow,
            _ => p => 
                p.UserLicense.LicenseType == licenseType &&
                p.UserLicense.EndDate > DateTime.UtcNow
        };
    }
}
