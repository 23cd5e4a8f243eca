using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcesses;

/// <summary>
/// Access to a business process through its shares: an administrator has every role; anyone else
/// needs a share to them whose role holds all bits of the asked one (Reader ⊂ Commenter ⊂ Editor ⊂ FullAccess).
/// A process without a licence seat is closed unless the licence is ignored.
/// </summary>
public class BusinessProcessAccessGuard(PSDatabaseContext db, IBusinessProcessLicenseAvailability licences) : IBusinessProcessAccessGuard
{
    public async Task<bool> HasAccessAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken) =>
        !(await licences.GetBlockedAsync([businessProcessId], cancellationToken)).Contains(businessProcessId)
        && await HasAccessIgnoringLicenseAsync(user, businessProcessId, role, cancellationToken);

    public async Task<bool> HasAccessIgnoringLicenseAsync(ClaimsPrincipal user, Guid businessProcessId, AccessRole role, CancellationToken cancellationToken)
    {
        var actor = new UserDto(user);
        if (actor.IsAdmin)
            return true;
        var userId = actor.Id.ToString();
        var roles = await db.BusinessProcessShares
            .Where(share => share.BusinessProcessId == businessProcessId && share.SharedTo == userId)
            .Select(share => share.Role).ToListAsync(cancellationToken);
        return roles.Any(shared => (shared & role) == role);
    }
}

/// <summary>The processes shared to the user (all of them for an administrator), by name.</summary>
public class BusinessProcessListService(AiDbContext aiDbContext, PSDatabaseContext db) : IBusinessProcessListService
{
    public async Task<IReadOnlyList<BusinessProcessListItemDto>> GetActiveAsync(UserDto user, CancellationToken cancellationToken)
    {
        var userId = user.Id.ToString();
        var shared = user.IsAdmin ? null : await db.BusinessProcessShares.Where(share => share.SharedTo == userId)
            .Select(share => share.BusinessProcessId).Distinct().ToListAsync(cancellationToken);
        return await aiDbContext.BusinessProcesses.AsNoTracking()
            .Where(process => shared == null || shared.Contains(process.Id))
            .OrderBy(process => process.Name)
            .Select(process => new BusinessProcessListItemDto(process.Id, process.Name, process.Description, process.OwnerUserId,
                process.IntentMapId, process.Observability, process.CreatedAt, process.UpdatedAt))
            .ToListAsync(cancellationToken);
    }
}
