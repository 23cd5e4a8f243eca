/*
 * Reads per-user licensing and audit data from the identity database context for the user CRUD
 * service. Both methods return dictionaries keyed by user id, and neither queries the database
 * when handed an empty id collection.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Integrations;
using WelveLia.Application.Interfaces.Audit;
using WelveLia.Application.Interfaces.Core.Identity.Dto;
using WelveLia.Application.Interfaces.Core.Identity.Dto.Request;
using WelveLia.Application.Interfaces.Core.Identity.Dto.Response;
using WelveLia.Application.Interfaces.Core.Identity.Service.UserCrud;
using WelveLia.Application.Interfaces.Core.Licensing;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Extensions;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Entity.Enums;
using WelveLia.Domain.Core.ProcessDocuments.Entity;
using WelveLia.Infrastructure.Identity.Data;
using WelveLia.Shared.Extensions;
using QLicenseCore;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
    /// <summary>
    /// A null filterUserIds means every user, while a non-empty collection restricts results to
    /// those ids. A license counts as active when BlockedUntil is unset or not later than the
    /// provider's current UTC time.
    /// </summary>
    public async Task<Dictionary<string, UserLicense>> GetActiveLicenses(IReadOnlyCollection<string>? filterUserIds, CancellationToken cancellationToken = default)
    {
        var query = dbContext.UserLicenseRelationships
            .Where(p => (p.UserLicense.BlockedUntil == null || p.UserLicense.BlockedUntil <= dateTimeProvider.UtcNow));

        if (filterUserIds != null)
        {
            // An empty filter is distinct from null: it returns an empty dictionary rather than
            // querying all users.
            if (filterUserIds.IsEmpty())
                return [];

            query = query.Where(p => filterUserIds.Contains(p.UserId));
        }

        // A user with several active relationships gets the first row of their group, and no
        // ordering is applied before First.
        return await query
                   .GroupBy(p => p.UserId, p => new UserLicense(p.UserLicense.LicenseType, p.UserLicense.IsConcurrent))
                   .ToDictionaryAsync(
                       p => p.Key,
                       p => p.First(),
                       cancellationToken);
    }

    public async Task<Dictionary<string, (string ModifiedBy, DateTime DateModified)>> GetLastActionsAsync(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        if (userIds.IsEmpty())
            return [];

        // The latest entry per user is chosen by highest Id, not by DateModified. Users without
        // audit rows are absent from the result.
        var grouped = await dbContext.UsersAuditLogs
            .Where(x => userIds.Contains(x.EntityId))
            .GroupBy(x => x.EntityId)
            .Select(g => new
            {
                Id = g.Key,
                DateModified = g.OrderByDescending(x => x.Id).FirstOrDefault()!.DateModified,
                ModifiedBy = g.OrderByDescending(x => x.Id).FirstOrDefault()!.ModifiedBy
            })
            .ToArrayAsync(cancellationToken);

        return grouped.ToDictionary(x => x.Id, x => (x.ModifiedBy, x.DateModified));
    }
}
