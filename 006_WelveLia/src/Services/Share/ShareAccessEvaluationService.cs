/*
 * Answers whether users have share access to entities, by querying one of six per-resource share
 * tables chosen by the resource type. Public methods first return an empty result or null when the
 * resource type does not support sharing, then call one of two private query builders.
 * BuildStringKeySelectorQuery filters by entity ids, users and minimum role, and projects rows
 * into one string-keyed shape. BuildShareQueryByResourceId returns all share rows of one entity.
 * Roles are bit flags: a row qualifies when its role holds every flag of the requested role, and
 * several rows for one key are merged with bitwise OR.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share
{
    public partial class ShareAccessEvaluationService : IShareAccessEvaluationService, IScopedService
    {
        /// <summary>
        /// Injected scoped context; every query built here runs against it.
        /// </summary>
        private readonly PSDatabaseContext _dbContext;

        /// <summary>
        /// Common projection so the six share tables, whose ids are Guid or int, can flow through
        /// one query shape with the id turned back into a string.
        /// </summary>
        internal record EntityIdRoleShareTo(string EntityId, AccessRole Role, string SharedTo);

        public ShareAccessEvaluationService(PSDatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// True when at least one row for this user and entity has a role holding every flag of the
        /// given role, not only an identical role.
        /// </summary>
        public async Task<bool> HasSameShare(
            string sharedTo,
            AccessRole role,
            AccessRuleResourceType resourceType,
            string entityId,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return false;

            var query = BuildStringKeySelectorQuery(
                _dbContext,
                resourceType,
                [sharedTo],
                role,
                entityId);

            return await query.AnyAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the subset of entityIds that the user can reach with at least the given role;
        /// ids without a qualifying row are dropped. An entity with several qualifying rows can
        /// appear more than once, since no Distinct is applied.
        /// </summary>
        public async Task<IReadOnlyCollection<string>> FilterSharedEntityIds(
            string sharedTo,
            AccessRole role,
            AccessRuleResourceType resourceType,
            string[] entityIds,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return Array.Empty<string>();

            return await BuildStringKeySelectorQuery(
                    _dbContext,
                    resourceType,
                    [sharedTo],
                    role,
                    entityIds)
                .Select(p => p.EntityId)
                .ToArrayAsync(cancellationToken);
        }

        /// <summary>
        /// Only entities with at least one row for the user become keys; ids with no share are
        /// absent rather than mapped to zero. For example, rows with roles A and B for one entity
        /// give A | B.
        /// </summary>
        public async Task<Dictionary<string, AccessRole>> GetShareAccessRoles(
            string sharedTo,
            AccessRuleResourceType resourceType,
            string[] entityIds,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return new Dictionary<string, AccessRole>();

            // Read is the lowest role passed here, so every share row the user has is returned
            // with its role. Several rows of the user for one entity (one per role) give the union
            // of their roles.
            return (await BuildStringKeySelectorQuery(
                    _dbContext,
                    resourceType,
                    [sharedTo],
                    AccessRole.Reader,
                    entityIds)
                .ToArrayAsync(cancellationToken))
                .GroupBy(p => p.EntityId)
                .ToDictionary(
                    p => p.Key,
                    p => p.Aggregate((AccessRole)0, (role, share) => role | share.Role));
        }

        /// <summary>
        /// Reverse of FilterSharedEntityIds: fixes one entity and returns which of the given users
        /// hold at least the role on it.
        /// </summary>
        public async Task<HashSet<string>> FilterAccessibleUserIds(
            string[] sharedToUserIds,
            AccessRole role,
            AccessRuleResourceType resourceType,
            string entityId,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return [];

            // Distinct runs in the query, so a user with several qualifying role rows comes back
            // once.
            var unsortedArray = await BuildStringKeySelectorQuery(
                    _dbContext,
                    resourceType,
                    sharedToUserIds,
                    role,
                    [entityId])
                .Select(p => p.SharedTo)
                .Distinct()
                .ToArrayAsync(cancellationToken);

            // The set lets callers test membership per user id without scanning the array.
            return unsortedArray.ToHashSet();
        }

        /// <summary>
        /// Null means the resource type cannot be shared, while an entity with no shares gives an
        /// empty dictionary. Keys are SharedTo values.
        /// </summary>
        public async Task<Dictionary<string, SharedEntityInfoDto>?> GetSharedEntityInfos(
            AccessRuleResourceType resourceType,
            string entityId,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return null;
            var query = BuildShareQueryByResourceId(
                _dbContext,
                resourceType,
                entityId);

            // Distinct removes only rows that are identical in every column. Several rows for the
            // same SharedTo (one per role) give the union of their roles, with the sharer and time
            // of the latest.
            return (await query
                .Distinct()
                .ToArrayAsync(cancellationToken))
                .GroupBy(p => p.SharedTo)
                .ToDictionary(
                    p => p.Key,
                    p => new SharedEntityInfoDto(
                        p.MaxBy(share => share.SharedAt)!.SharedBy,
                        p.Max(share => share.SharedAt),
                        p.Aggregate((AccessRole)0, (role, share) => role | share.Role)));
        }

        /// <summary>
        /// Unlike GetSharedEntityInfos, this returns a single row's own role, sharer and time, with
        /// no merging across rows, or null when the user has no row holding minRole.
        /// </summary>
        public async Task<SharedEntityInfoDto?> SearchSharedEntityInfo(
            string sharedTo,
            AccessRuleResourceType resourceType,
            AccessRole minRole,
            string entityId,
            CancellationToken cancellationToken = default)
        {
            if (!resourceType.IsSupportSharing()) return null;
            var query = BuildShareQueryByResourceId(
                _dbContext,
                resourceType,
                entityId);

            // The role filter uses HasFlag, so a row with extra flags beyond minRole still
            // matches.
            return await query
                .Where(p => p.Role.HasFlag(minRole) && p.SharedTo == sharedTo)
                .Select(p => new SharedEntityInfoDto(
                    p.SharedBy,
                    p.SharedAt,
                    p.Role))
                .FirstOrDefaultAsync(cancellationToken);
        }

        // ============ 私有方法 ============

        /// <summary>Rows of one of the given users whose role holds every flag of minRole.</summary>
        private static System.Linq.Expressions.Expression<Func<T, bool>> FillPredicate<T>(AccessRole minRole, string[] shareToUserIds)
            where T : EntityShare =>
            p => p.Role.HasFlag(minRole) && shareToUserIds.Contains(p.SharedTo);

        /// <summary>
        /// entityIds must parse as Guid for Map, DataSet, TaskRecorderProject and BusinessProcess,
        /// and as int for PropertyTemplate and TaskRecordSeries. params lets single-entity callers
        /// pass one id.
        /// </summary>
        private static IQueryable<EntityIdRoleShareTo> BuildStringKeySelectorQuery(
            PSDatabaseContext dbContext,
            AccessRuleResourceType resourceType,
            string[] shareToUserIds,
            AccessRole minRole,
            params string[] entityIds)
        {
            // Each branch applies the same three steps, id filter, user and role predicate,
            // projection, to its own table. A new shareable type needs a branch here and in
            // BuildShareQueryByResourceId.
            return resourceType switch
            {
                AccessRuleResourceType.Map =>
                    dbContext.MapShares
                        .Where(p => entityIds.Select(Guid.Parse).Contains(p.MapId))
                        .Where(FillPredicate<MapShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.MapId.ToString(), p.Role, p.SharedTo)),

                AccessRuleResourceType.DataSet =>
                    dbContext.DataSetShares
                        .Where(p => entityIds.Select(Guid.Parse).Contains(p.DataSetId))
                        .Where(FillPredicate<DataSetShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.DataSetId.ToString(), p.Role, p.SharedTo)),

                AccessRuleResourceType.PropertyTemplate =>
                    dbContext.PropertyTemplateShares
                        .Where(p => entityIds.Select(int.Parse).Contains(p.PropertyTemplateId))
                        .Where(FillPredicate<PropertyTemplateShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.PropertyTemplateId.ToString(), p.Role, p.SharedTo)),

                AccessRuleResourceType.TaskRecorderProject =>
                    dbContext.TaskRecorderProjectShares
                        .Where(p => entityIds.Select(Guid.Parse).Contains(p.TaskRecorderProjectId))
                        .Where(FillPredicate<TaskRecorderProjectShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.TaskRecorderProjectId.ToString(), p.Role, p.SharedTo)),

                AccessRuleResourceType.TaskRecordSeries =>
                    dbContext.TaskRecordSeriesShares
                        .Where(p => entityIds.Select(int.Parse).Contains(p.TaskRecordSeriesId))
                        .Where(FillPredicate<TaskRecordSeriesShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.TaskRecordSeriesId.ToString(), p.Role, p.SharedTo)),

                AccessRuleResourceType.BusinessProcess =>
                    dbContext.BusinessProcessShares
                        .Where(p => entityIds.Select(Guid.Parse).Contains(p.BusinessProcessId))
                        .Where(FillPredicate<BusinessProcessShare>(minRole, shareToUserIds))
                        .Select(p => new EntityIdRoleShareTo(p.BusinessProcessId.ToString(), p.Role, p.SharedTo)),

                _ => throw new NotImplementedException(),
            };
        }

        /// <summary>
        /// Returns every share row of one entity, across all users and roles, as the EntityShare
        /// base type so callers can read SharedTo, SharedBy, SharedAt and Role uniformly.
        /// </summary>
        private static IQueryable<EntityShare> BuildShareQueryByResourceId(
            PSDatabaseContext dbContext,
            AccessRuleResourceType resourceType,
            string entityId)
        {
            // Same id parsing rules as BuildStringKeySelectorQuery; types not listed throw
            // NotImplementedException naming the type.
            return resourceType switch
            {
                AccessRuleResourceType.DataSet =>
                    dbContext.DataSetShares.Where(p => p.DataSetId == Guid.Parse(entityId)),

                AccessRuleResourceType.PropertyTemplate =>
                    dbContext.PropertyTemplateShares.Where(p => p.PropertyTemplateId == int.Parse(entityId)),

                AccessRuleResourceType.Map =>
                    dbContext.MapShares.Where(p => p.MapId == Guid.Parse(entityId)),

                AccessRuleResourceType.TaskRecorderProject =>
                    dbContext.TaskRecorderProjectShares.Where(p => p.TaskRecorderProjectId == Guid.Parse(entityId)),

                AccessRuleResourceType.TaskRecordSeries =>
                    dbContext.TaskRecordSeriesShares.Where(p => p.TaskRecordSeriesId == int.Parse(entityId)),

                AccessRuleResourceType.BusinessProcess =>
                    dbContext.BusinessProcessShares.Where(p => p.BusinessProcessId == Guid.Parse(entityId)),

                _ => throw new NotImplementedException($"Resource type {resourceType} is not implemented"),
            };
        }
    }
}
