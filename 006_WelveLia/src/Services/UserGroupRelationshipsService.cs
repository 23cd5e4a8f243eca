/*
 * Stores each user's group membership as ASP.NET Identity user claims of type "Groups", whose
 * values are comma-separated integer group ids. The read methods collect a user's claims, split
 * and parse them into ids, and can resolve those ids to group names. The write methods remove
 * every existing "Groups" claim for the given users and then save. BulkChangeUsersGroupsAsync also
 * adds one fresh claim per user. All methods share one database context, so changes are written
 * only when a method calls SaveChangesAsync.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Shared.Operations;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Services
{
    public sealed partial class UserGroupRelationshipsService : IUserGroupRelationshipsService
    {
        private PSDatabaseContext _dbContext;

        private IUsersService _usersService;

        private ISecurityAuditService _securityAuditService;

        private IStringLocalizer<SharedResource> _localizer;

        private ILogger<UserGroupRelationshipsService> _logger;

        public UserGroupRelationshipsService(PSDatabaseContext dbContext, IUsersService usersService, ISecurityAuditService securityAuditService, IStringLocalizer<SharedResource> localizer, ILogger<UserGroupRelationshipsService> logger)
        {
            _dbContext = dbContext;
            _usersService = usersService;
            _securityAuditService = securityAuditService;
            _localizer = localizer;
            _logger = logger;
        }

        public async Task<List<int>> GetUserGroupsIdsAsync(string userId)
        {
            // A user with no "Groups" claims gets an empty list, since nothing is split or parsed.
            List<string> claimValues = await _dbContext.UserClaims.Where(x => x.UserId == userId && x.ClaimType == "Groups").Select(x => x.ClaimValue).ToListAsync();
            // Each claim is split on commas and any piece that is not an integer is dropped, so
            // the claim "3,x,7" yields [3, 7]. Ids repeated across several claims are kept twice.
            return claimValues.SelectMany((string s) => s.Split(",")).Where((string s) => int.TryParse(s, out var _)).Select(int.Parse).ToList();
        }

        public async Task<IOperationResult> DeleteAllGroupsToUserAsync(string userId)
        {
            try
            {
                using (List<int>.Enumerator enumerator = (await GetUserGroupsIdsAsync(userId)).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        _ = enumerator.Current;
                    }
                }
                // The claims are loaded first because RemoveRange needs tracked entities, and
                // nothing is deleted until SaveChangesAsync runs.
                _dbContext.UserClaims.RemoveRange(await _dbContext.UserClaims.Where(x => x.UserId == userId && x.ClaimType == "Groups").ToListAsync());
                await _dbContext.SaveChangesAsync();
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                // Failures come back as an error result rather than being thrown.
                return OperationResult.Error(ex);
            }
        }

        public async Task<IList<string>> GetUserGroupNames(string userId)
        {
            List<string> claimValues = await _dbContext.UserClaims.Where(x => x.UserId == userId && x.ClaimType == "Groups").Select(x => x.ClaimValue).ToListAsync();
            List<int> groupIds = (from s in claimValues.SelectMany((string s) => s.Split(","))
                                  where int.TryParse(s, out var _)
                                  select int.Parse(s)).ToList();
            // An id with no matching row in Groups produces no name, so the result can be shorter
            // than the id list.
            return await _dbContext.Groups.Where(g => groupIds.Contains(g.Id)).Select(g => g.Name).ToListAsync();
        }
        /// <summary>
        /// Because this calls the bulk replace, the user's groups become exactly groupIds rather
        /// than being merged with the old ones, and an empty array removes all of them.
        /// </summary>
        public Task<IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] groupIds)
            => BulkChangeUsersGroupsAsync([userId], groupIds);

        public async Task BulkDeleteGroupsForUsersAsync(string[] userIds, CancellationToken cancellationToken = default)
        {
            // Group membership is the user's "Groups" claims, so removing them drops every group.
            _dbContext.UserClaims.RemoveRange(await _dbContext.UserClaims
                .Where(x => userIds.Contains(x.UserId) && x.ClaimType == "Groups").ToListAsync(cancellationToken));
            // Unlike the other write methods, this one has no try/catch, so a database exception
            // reaches the caller.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        public async Task<IOperationResult> BulkChangeUsersGroupsAsync(string[] usersIds, int[] groupsIds,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The old claims are replaced by one claim holding the ids comma-separated, the form
                // GetUserGroupsIdsAsync reads back.
                _dbContext.UserClaims.RemoveRange(await _dbContext.UserClaims
                    .Where(x => usersIds.Contains(x.UserId) && x.ClaimType == "Groups").ToListAsync(cancellationToken));
                // With no group ids, the users end up with no "Groups" claim at all. Given users
                // [a, b] and groups [2, 2, 5], each user gets the claim "2,5".
                if (groupsIds.Length > 0)
                {
                    _dbContext.UserClaims.AddRange(usersIds.Select(id => new IdentityUserClaim<string>
                        { UserId = id, ClaimType = "Groups", ClaimValue = string.Join(",", groupsIds.Distinct()) }));
                }
                // The removal and the additions are saved in this single call.
                await _dbContext.SaveChangesAsync(cancellationToken);
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }
    }
}
