/*
 * Provides create, read, update and delete operations for user groups over the Entity Framework
 * context, returning each outcome wrapped in an operation result instead of throwing. Reads
 * project rows straight to UserGroupDto through Mapster, while writes load or map Group entities
 * and map them back with the injected mapper. Each public method reports cancellation as Abort and
 * any other exception as Error. Deleting a group first strips its id from stored "Groups" user
 * claims, then removes the group row. Updates are recorded through the security audit service.
 */
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Shared.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services
{
    public sealed class UserGroupService : IUserGroupService<UserGroupDto>
    {
        /// <summary>
        /// EF context used for all queries and writes; the private cleanup helpers also work
        /// through this field.
        /// </summary>
        private readonly PSDatabaseContext db;
        private readonly IMapper mapper;
        /// <summary>
        /// Used only by UpdateUserGroupAsync to record successful updates.
        /// </summary>
        private readonly ISecurityAuditService securityAuditService;
        public UserGroupService(
            PSDatabaseContext db,
            IMapper mapper,
            ISecurityAuditService securityAuditService)
        {
            this.db = db;
            this.mapper = mapper;
            this.securityAuditService = securityAuditService;
        }

        /// <summary>
        /// Returns all groups sorted by name without change tracking; an empty table yields Success
        /// with an empty list rather than NotFound.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetAllUserGroupsAsync(CancellationToken cToken = default)
        {
            try
            {
                var groups = await db.Groups
                    .AsNoTracking()
                    .OrderBy(o => o.Name)
                    .ProjectToType<UserGroupDto>()
                    .ToListAsync(cToken);

                return OperationResult.Success(groups);
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general Exception catch, because
                // OperationCanceledException derives from Exception and would otherwise be
                // reported as Error; every method keeps the same order.
                return OperationResult.Abort<IEnumerable<UserGroupDto>>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<IEnumerable<UserGroupDto>>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> GetUserGroupByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var group = await db.Groups
                    .Where(g => g.Id == id)
                    .ProjectToType<UserGroupDto>()
                    .FirstOrDefaultAsync(cToken);

                // FirstOrDefaultAsync yields null when no row has the id, which becomes NotFound
                // rather than Error.
                if (group == null)
                {
                    return OperationResult.NotFound<UserGroupDto>();
                }

                return OperationResult.Success(group);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        /// <summary>
        /// Succeeds when at least one id matches, so unknown ids are silently left out: for ids {1,
        /// 99} with only group 1 stored, the result holds one group. An empty id list matches
        /// nothing and returns NotFound.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupByIdsAsync(IEnumerable<int> groupIds, CancellationToken cToken = default)
        {
            try
            {
                var groups = await db.Groups
                    .OrderBy(x => x.Name)
                    .Where(x => groupIds.Contains(x.Id))
                    .ProjectToType<UserGroupDto>()
                    .ToListAsync(cToken);

                if (!groups.Any())
                {
                    return OperationResult.NotFound<IEnumerable<UserGroupDto>>();
                }

                return OperationResult.Success(groups);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<IEnumerable<UserGroupDto>>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<IEnumerable<UserGroupDto>>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> GetUserGroupsByNameAsync(string name, CancellationToken cToken = default)
        {
            try
            {
                // Null or empty names return NotFound without querying the database.
                if (string.IsNullOrEmpty(name))
                {
                    return OperationResult.NotFound<UserGroupDto>();
                }

                // Both sides are lowercased so the match ignores case: "Admins" finds a group
                // stored as "ADMINS".
                var groups = await db.Groups
                    .Where(g => g.Name.ToLower() == name.ToLower())
                    .ProjectToType<UserGroupDto>()
                    .FirstOrDefaultAsync(cToken);

                return groups == null ? OperationResult.NotFound<UserGroupDto>() : OperationResult.Success(groups);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        public async Task<IOperationResult<IEnumerable<UserGroupDto>>> GetUserGroupsByNamesAsync(IEnumerable<string> groupsNames, CancellationToken cToken = default)
        {
            try
            {
                // The Select is deferred and is translated into the query's IN list when the query
                // runs. A null input throws here and is returned as Error.
                var gNames = groupsNames.Select(n => n.ToLower());

                var groups = await db.Groups
                    .Where(g => gNames.Contains(g.Name.ToLower()))
                    .ProjectToType<UserGroupDto>()
                    .ToListAsync(cToken);

                // All-or-nothing: any requested name without a match gives NotFound. Duplicates in
                // the input also fail, since ["Admins", "admins"] matches one row and 1 != 2.
                if (groups.Count() != groupsNames.Count())
                {
                    return OperationResult.NotFound<IEnumerable<UserGroupDto>>();
                }

                return OperationResult.Success(groups);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<IEnumerable<UserGroupDto>>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<IEnumerable<UserGroupDto>>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> GetUserGroupsBySidNameAsync(string sidName, CancellationToken cToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(sidName))
                {
                    return OperationResult.NotFound<UserGroupDto>();
                }

                // The argument is compared case-insensitively against the group's Name column, the
                // same way as in GetUserGroupsByNameAsync.
                var groups = await db.Groups
                    .Where(g => g.Name.ToLower() == sidName.ToLower())
                    .ProjectToType<UserGroupDto>()
                    .FirstOrDefaultAsync(cToken);

                return groups == null ? OperationResult.NotFound<UserGroupDto>() : OperationResult.Success(groups);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> CreateUserGroupAsync(UserGroupDto group, CancellationToken cToken = default)
        {
            try
            {
                // The entity is mapped up front but only added to the context after both checks
                // pass, so an early return leaves nothing pending to save.
                var entity = mapper.Map<Group>(group);

                // This duplicate check compares names exactly, so unlike the lookups above it is
                // case-sensitive: "admins" is accepted when "Admins" exists.
                var exist = await db.Groups.AnyAsync(t => t.Name == group.Name);
                if (exist)
                {
                    return OperationResult.Error<UserGroupDto>(new GroupWithNameAlreadyExistsException());
                }

                // Every referenced connector id must exist. The first missing one ends the method
                // with NotFound carrying UserConnectorNotFoundException, before anything is saved.
                // A null Connectors collection throws and comes back as Error.
                foreach (var connector in group.Connectors)
                {
                    UserConnector userConnector = await db.UserConnectors.FirstOrDefaultAsync(x => x.Id == connector.Id, cToken);
                    if (userConnector == null)
                    {
                        return new OperationResult<UserGroupDto>(default, StatusOperation.NotFound, new UserConnectorNotFoundException());
                    }
                }

                db.Groups.Add(entity);
                await db.SaveChangesAsync(cToken);

                // Mapping after SaveChangesAsync lets the returned DTO include the key the
                // database assigned to the new row.
                var res = mapper.Map<UserGroupDto>(entity);

                return OperationResult.Success(res);
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> UpdateUserGroupAsync(int id, UserGroupDto group, CancellationToken cToken = default)
        {
            try
            {
                var entity = await db.Groups.FirstOrDefaultAsync(g => g.Id == id, cToken);

                if (entity == null)
                {
                    return OperationResult.NotFound<UserGroupDto>();
                }

                // Name and Description are overwritten even with null or empty values, whereas an
                // empty ActiveDirectorySid keeps the stored one.
                entity.Name = group.Name;
                entity.Description = group.Description;
                entity.ActiveDirectorySid = string.IsNullOrEmpty(group.ActiveDirectorySid) ? entity.ActiveDirectorySid : group.ActiveDirectorySid;

                var updated = db.Groups.Update(entity);
                await db.SaveChangesAsync(cToken);

                // Logging runs only after the save succeeds. An exception from it is still caught
                // below and returned as Error, even though the update is already stored.
                await securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "Group",
                    Message = $"Group {entity.Name} was updated.",
                    Payload = new
                    {
                        OperationObjectName = entity.Name
                    }
                }, cToken);

                return OperationResult.Success(mapper.Map<UserGroupDto>(updated.Entity));
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        public async Task<IOperationResult<UserGroupDto>> DeleteUserGroupAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var entity = await db.Groups
                    .FirstOrDefaultAsync(g => g.Id == id, cToken);

                if (entity == null)
                {
                    return OperationResult.NotFound<UserGroupDto>();
                }

                // References are cleared before the group is removed. The claim edits are saved in
                // their own SaveChangesAsync calls, so they stay stored even if the later removal
                // fails.
                await DeleteFromReferencesTableAsync(db, id, cToken);

                var removed = db.Groups.Remove(entity);

                await db.SaveChangesAsync(cToken);

                return OperationResult.Success(mapper.Map<UserGroupDto>(removed.Entity));
            }
            catch (OperationCanceledException)
            {
                return OperationResult.Abort<UserGroupDto>();
            }
            catch (Exception ex)
            {
                return OperationResult.Error<UserGroupDto>(ex);
            }
        }

        /// <summary>
        /// Runs the cleanup steps in sequence for the given group id.
        /// </summary>
        private async Task DeleteFromReferencesTableAsync(PSDatabaseContext idb, int id, CancellationToken cToken = default)
        {
            await DeleteFromClaimsAsync(idb, id, cToken);
            await DeleteFromLicenseRulesAsync(id, cToken);
        }

        private async Task DeleteFromClaimsAsync(PSDatabaseContext idb, int id, CancellationToken cToken = default)
        {
            // Group membership is stored as a comma-separated list of ids in claims of type
            // "Groups". All such claims are loaded, and each is rewritten without the deleted id.
            var pmmClaims = await db.UserClaims.Where(x => x.ClaimType == "Groups").ToListAsync(cToken);
            foreach (var claim in pmmClaims)
            {
                var ids = new List<int>();
                var groupIds = claim?.ClaimValue?.Split(",");
                if (groupIds != null)
                {
                    foreach (var procId in groupIds)
                    {
                        // Entries that do not parse as integers are dropped along with the deleted
                        // id.
                        if (int.TryParse(procId, out int pId) && pId != id)
                        {
                            ids.Add(pId);
                        }
                    }
                    // A claim is changed only when something was dropped. Deleting 7 from "3,7,12"
                    // leaves "3,12" and updates the claim. Deleting it from "7" leaves an empty
                    // string and removes the claim. "3,12" is left as it is.
                    if (groupIds.Length != ids.Count)
                    {
                        claim.ClaimValue = string.Join(",", ids);
                        if (!string.IsNullOrEmpty(claim.ClaimValue))
                        {
                            db.Update(claim);
                        }
                        else
                        {
                            db.Remove(claim);
                        }
                        // Changes are saved per claim rather than once after the loop.
                        await db.SaveChangesAsync(cToken);
                    }
                }
            }
        }

        private async Task DeleteFromLicenseRulesAsync(int id, CancellationToken cToken = default)
        {
        }
    }
}
