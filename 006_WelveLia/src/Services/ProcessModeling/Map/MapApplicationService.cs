/*
 * Handles map lifecycle and editing on top of an event-sourced map aggregate and the relational
 * tables behind it. Creation, soft delete and restore write the Map row, branch metadata, approval
 * and link records and projections inside database transactions, and tree notifications are sent
 * after the deletion commits. Edits go through ApplyBatchChangesToDraftAsync, which runs under
 * commandSerializer for the map and branch, loads the aggregate at its latest version, rewrites
 * and merges the commands, and dispatches them one by one. The resulting events are then saved to
 * the hot layer or the event store, together with a projection outbox message, and pushed to
 * clients through SignalR. AddProjectionMessageAsync only stages the outbox row in the shared
 * dbContext, so every caller must run SaveChangesAsync afterwards. Publishing, discarding and
 * forking are handed to the merge, discard and branch services.
 */
using System.Linq.Expressions;
using System.Text.Json;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Branch;
using WelveLia.Services.ProcessModeling.Projections;
using WelveLia.Shared.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Commands.Map.NestedMap;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Domain.ProcessModeling.Exceptions;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using WelveLia.ViewModels.ActionHub;
using WelveLia.Shared.ViewModels.ProcessModeling;
using WelveLia.Application.Interfaces.Allocation;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using AggregateNotFoundException = WelveLia.Domain.ProcessModeling.Exceptions.AggregateNotFoundException;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Implementation of the Map application service following Event Sourcing and DDD principles.
/// Orchestrates commands and queries for map operations while ensuring proper transaction boundaries.
/// </summary>
public class MapApplicationService(
    IAggregateRepository<MapAggregate> repository,
    PSDatabaseContext dbContext,
    IOptions<JsonSerializerOptions> jsonOptions,
    IBranchService branchService,
    IMergeService mergeService,
    DiscardService discardService,
    IBranchMetadataStore branchMetadataStore,
    IPublishedVersionRepository publishedVersionRepository,
    IDateTimeProvider dateTimeProvider,
    ISettingsService settingsService,
    ILogger<MapApplicationService> logger,
    ProjectionsService projectionsService,
    SignalRService signalRService,
    IDisplaySettingsService displaySettingsService,
    ITreeChangeNotificationService treeChangeNotificationService,
    ICalloutPropertyService calloutPropertyService,
    MapCommandDispatcher commandDispatcher,
    MapCommandSerializer commandSerializer,
    IEventStore eventStore,
    IMapMetadataService mapMetadataService,
    IHotLayerStore? hotLayerStore = null,
    IPresenceTracker? presenceTracker = null,
    IMapRelatedAllocationSyncService? allocationSync = null) : IMapApplicationService, IScopedService
{
    /// <summary>
    /// Read once when the service is built and reused for every outbox payload serialized in
    /// AddProjectionMessageAsync.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = jsonOptions.Value;

    // ===== HIERARCHY RELATED ====

    /// <summary>
    /// Links a child map as nested map of a node on the parent map and moves the child map
    /// one level below the parent map when its level differs.
    /// </summary>
    /// <returns>The new version of the parent map branch.</returns>
    public async Task<long> LinkNestedMapWithRelevelAsync(Guid parentMapId, Guid branchId, Guid nodeId, Guid childMapId,
        UserDto user, CancellationToken ct = default)
    {
        // The projection to byte? makes FirstOrDefaultAsync return null for a missing or
        // soft-deleted map rather than 0, so a level-0 parent is not mistaken for a missing one.
        var parentLevel = await dbContext.Maps
            .AsNoTracking()
            .Where(map => map.Id == parentMapId && map.DeletedOn == null)
            .Select(map => (byte?)map.Level)
            .FirstOrDefaultAsync(ct);

        if (!parentLevel.HasValue)
            throw new MapNotFoundException(parentMapId);

        // The title is read together with the level because the link command carries the child's
        // title.
        var childMap = await dbContext.Maps
            .AsNoTracking()
            .Where(map => map.Id == childMapId && map.DeletedOn == null)
            .Select(map => new { map.Level, map.Title })
            .FirstOrDefaultAsync(ct);

        if (childMap == null)
            throw new MapNotFoundException(childMapId);

        // The child always goes exactly one level below the parent; for example, a parent at level
        // 2 gives a target level of 3.
        var targetLevel = (byte)(parentLevel.Value + 1);

        // This runs before the level change and before the link command, so any edge the
        // dispatcher removes is gone by the time the new link is recorded.
        await commandDispatcher.SoftDeleteInvalidParentEdgeAsync(childMapId, parentMapId, ct);

        // The metadata is written only when the level actually changes, so relinking a child that
        // already sits at the right depth leaves its map record untouched.
        if (childMap.Level != targetLevel)
            await mapMetadataService.UpdateMapLevelAsync(childMapId, targetLevel, user.Id, ct);

        // The command starts on the server, so one millisecond timestamp fills both the client and
        // the server timestamp fields.
        var timestamp = dateTimeProvider.UtcNowOffset.ToUnixTimeMilliseconds();
        var command = new LinkNestedMapCommand(nodeId, childMapId, childMap.Title)
        {
            ActionId = Guid.NewGuid(),
            TimeStampCommand = timestamp,
            ServerTimestamp = timestamp
        };

        // Going through the public batch entry point gives the link the same checks as a user
        // edit: it rejects published branches, runs under the per-branch serializer, persists to
        // the outbox and sends the SignalR broadcast.
        var result = await ApplyBatchChangesToDraftAsync(user, parentMapId, branchId, [command], true, ct);
        return result.NewVersion;
    }

    /// <summary>
    /// Creates a new map and publishes MapCreatedEvent WITH version number = 0.
    /// It is the base version of the new map.
    /// </summary>
    /// <param name="title">Title of the new map</param>
    /// <param name="notation">Notation of the new map (BPMN, EPC etc.)</param>
    /// <param name="level">Level of the new map</param>
    /// <param name="userId">The identifier of the user who is creating this map (for Audit)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Tuple containing the new map identifier and its initial /main branch/ id.</returns>
    public async Task<(Guid MapId, Guid BranchId)> CreateNewMapAsync(string title, string notation, byte level, 
        Guid userId, ShortUserDto user, CancellationToken ct = default, string? notationVariant = null, Guid? parentMapId = null)
    {
        // Every step below runs inside the transaction handed in by ExecuteTransactionAsync, so
        // the branch metadata, aggregate events, Map row, approval process and link edge all
        // belong to one unit of work.
        async Task<(Guid MapId, Guid BranchId)> ExecuteCreateMap(IDbContextTransaction tx, CancellationToken token)
        {
            // 1 — Create branch metadata
            var mapId = Guid.NewGuid();
            // The branch is created first because MapAggregate.Create needs its id. The new map
            // therefore starts life on a freshly generated root branch.
            var branch = await CreateDraftBranchAsync(mapId, token);

            // 2 — Create MapAggregate
            var map = MapAggregate.Create(mapId, branch.Id, title, notation, level, notationVariant, userId);
            // This id tags the single repository save of the creation events.
            var operationId = Guid.NewGuid();

            // 3 — Create Map entity (minimal)
            var mapEntity = new WelveLia.Domain.ProcessModeling.Entities.Map.Map
            {
                Id = mapId,
                Title = title,
                Notation = notation,
                Level = level,
                NotationVariant = notationVariant,
                CreatedBy = userId,
                CreatedOn = dateTimeProvider.UtcNow,
                LastModifiedBy = userId,
                LastModifiedOn = dateTimeProvider.UtcNow
            };

            // This only stages the row; nothing reaches the database until the SaveChangesAsync
            // call in step 7.
            dbContext.Maps.Add(mapEntity);

            // Determine whether editing approval is enabled for this deployment.
            var approvalEnabled = await settingsService.IsApprovalEnabled(token);

            // 3a — Create ApprovalProcess only when approval is enabled
            if (approvalEnabled)
            {
                // The approval process starts in InEditing with one history entry that records
                // that status. ChangedBy holds the user serialized with Newtonsoft.Json, or null
                // when no user object was passed.
                var approvalProcess = new ApprovalProcess
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    Map= mapEntity,
                    CurrentState = ApprovalState.InEditing,
                    CreatedBy = userId,
                    CreatedOn = dateTimeProvider.UtcNow,
                    LastModifiedBy = userId,
                    LastModifiedOn = dateTimeProvider.UtcNow,
                    Histories = new List<ApprovalProcessHistory>
                    {
                        new ApprovalProcessHistory
                        {
                            Id = Guid.NewGuid(),
                            ActionType = ApprovalHistoryActionType.StatusChanged,
                            ActionPayloadJson = JsonSerializer.Serialize(new { NewStatus = ApprovalState.InEditing }),
                            ChangedBy = user is not null ? Newtonsoft.Json.JsonConvert.SerializeObject(user) : null,
                            ChangedOn = dateTimeProvider.UtcNow
                        }
                    }
                };

                // The navigation is set on the map and the process is also added to its own set,
                // so both sides of the link are tracked before saving.
                mapEntity.ApprovalProcess = approvalProcess;

                dbContext.ApprovalProcesses.Add(approvalProcess);

                logger.LogInformation("Created ApprovalProcess {ApprovalProcessId} for map {MapId} with status InEditing",
                    approvalProcess.Id, mapId);
            }

            // 4 — Pre-create MapLinkEdge for association semantics (Virtual Mapping)
            if (parentMapId.HasValue)
            {
                // Validate parent map exists
                if (!await dbContext.Maps.AnyAsync(m => m.Id == parentMapId.Value, token))
                    throw new MapNotFoundException(parentMapId.Value);

                // Fetch the parent branch ID
                var parentBranchId = await dbContext.Branches
                    .Where(b => b.MapId == parentMapId.Value && b.DeletedOn == null)
                    .OrderByDescending(b => b.CreatedAt)
                    .Select(b => b.Id)
                    .FirstAsync(token);

                // parentBranchId is the most recently created live branch of the parent, and
                // FirstAsync throws if the parent has none. An edge is then looked up by parent,
                // child and branch, so the same triple never gets two rows.
                var existingEdge = await dbContext.MapLinkEdges
                    .FirstOrDefaultAsync(x => x.ParentMapId == parentMapId.Value && x.ChildMapId == mapId && x.BranchId == parentBranchId, token);

                if (existingEdge == null)
                {
                    // The new edge is active right away, so the child shows up under the parent
                    // before the parent map's own events reference it.
                    dbContext.MapLinkEdges.Add(new WelveLia.Projections.Models.MapLinkEdge
                    {
                        Id = Guid.NewGuid(),
                        ParentMapId = parentMapId.Value,
                        ChildMapId = mapId,
                        BranchId = parentBranchId,
                        LastUpdatedAt = DateTimeOffset.UtcNow,
                        IsDeleted = false
                    });
                }
                else
                {
                    // An edge that already exists is reactivated and its timestamp refreshed,
                    // instead of inserting a duplicate.
                    existingEdge.IsDeleted = false;
                    existingEdge.LastUpdatedAt = DateTimeOffset.UtcNow;
                }

                // This log line is written whether the edge was inserted or reactivated.
                logger.LogInformation("Pre-created MapLinkEdge for ChildMap={ChildMapId} under ParentMap={ParentMapId}", mapId, parentMapId.Value);
            }

            // 5 — Save pending events from MapCreatedEvent to ProjectionOutbox
            await AddProjectionMessageAsync(mapId, branch.Id, map.GetUncommittedEvents(), token);

            // 6 — Save aggregate (EventStore)
            await repository.SaveAsync(map, operationId, token);

            // 7 — Persist Map, ProjectionOutbox, and pre-created MapLinkEdge in a single SaveChanges call
            await dbContext.SaveChangesAsync(token);

            logger.LogInformation("Created new map {MapId} with title '{Title}' on branch {BranchId}",
                mapId, title, branch.Id);

            // The caller gets the map id and the id of the branch created in step 1.
            return (mapId, branch.Id);
        }

        // The outer cancellation token goes to the helper, which hands its own token to the local
        // function.
        return await dbContext.ExecuteTransactionAsync(ExecuteCreateMap, null, ct);
    }

    /// <summary>
    /// Soft-deletes a single map. Its Map row, branches and projections are marked deleted in one
    /// transaction, and both trees are notified only after the commit. The parent is worked out
    /// before the transaction, from the map's analytic hierarchy path.
    /// </summary>
    public async Task SoftDeleteMapAsync(Guid mapId, Guid userId, CancellationToken ct = default)
    {
        // Resolve the parent map from the hierarchy path for tree notifications
        var hierarchy = await dbContext.AnalyticHierarchies
            .Where(h => h.MapId == mapId)
            .Select(h => new { h.Path })
            .FirstOrDefaultAsync(ct);

        // This stays null when the map has no hierarchy row or is a root, and the tree
        // notifications then receive no parent.
        Guid? parentMapId = null;
        if (hierarchy != null)
        {
            // The last label of the path is the map itself and the one before it is the parent.
            // For example, the path "a.b.c" gives three labels, and "b" is decoded as the parent
            // id.
            var labels = hierarchy.Path.ToString().Split('.').ToList();
            if (labels.Count > 1)
            {
                var parentLabel = labels[labels.Count - 2];
                parentMapId = LTreeExtensions.FromLTreeLabel(parentLabel);
            }
        }

        // The Map stamp, the branch updates and the projection deletes commit or roll back
        // together.
        using var transaction = await dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            // A missing map is logged and raised as MapNotFoundException, and the catch below
            // rolls back the empty transaction.
            var map = await dbContext.Maps.FindAsync(mapId);

            if (map is null)
            {
                logger.LogWarning("Map {MapId} not found for soft delete", mapId);
                throw new MapNotFoundException(mapId);
            }
            // Only the deletion fields are stamped here; LastModifiedOn and LastModifiedBy are
            // left as they were.
            map.DeletedOn = dateTimeProvider.UtcNow;
            map.DeletedBy = userId;

            // The store reports how many branches it marked. Zero is only logged, so a map without
            // branches can still be deleted.
            var updatedBranches = await branchMetadataStore.SoftDeleteBranchesByAggregateId(mapId, userId, ct);
            if (updatedBranches == 0)
            {
                logger.LogWarning("Soft delete requested for map {MapId}, but no branches were affected", mapId);
            }

            // Projections are soft-deleted before SaveChangesAsync, so their changes and the Map
            // stamp commit in the same transaction.
            await projectionsService.SoftDeleteMapProjectionsAsync(mapId, ct);
            await dbContext.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            // The allocation sync below runs only when the optional service is registered, and it
            // starts after the commit.
            logger.LogInformation("Soft-deleted map {MapId}. Branches={Branches}", mapId, updatedBranches);

            // Delegate any allocations that target this map to be handled by the allocation module.
            if (allocationSync is not null)
                await allocationSync.SyncOnMapDeleteAsync(mapId, ct);
        }
        catch (Exception ex)
        {
            // Rolls back, then rethrows the original exception, so the caller sees what went
            // wrong.
            await transaction.RollbackAsync(ct);
            throw;
        }

        // Notifications go out after the transaction, for the Product tree and then the Analytic
        // tree. A failure here does not undo the deletion.
        await treeChangeNotificationService.NotifyMapRemovedAsync(mapId, parentMapId, TreeType.Product, ct);
        await treeChangeNotificationService.NotifyMapRemovedAsync(mapId, parentMapId, TreeType.Analytic, ct);
    }

    /// <summary>
    /// Deletes a map and everything below it in the analytic hierarchy, deepest maps first and the
    /// map itself last. Each map is deleted in its own transaction, so if one deletion throws, the
    /// ones already done stay deleted. The returned ids are in deletion order.
    /// </summary>
    public async Task<IReadOnlyCollection<Guid>> SoftDeleteMapWithDescendantsAsync(
        Guid mapId,
        Guid userId,
        CancellationToken ct = default)
    {
        // Returns null when the map has no hierarchy row; only the map itself is then deleted.
        var descendantPath = await dbContext.AnalyticHierarchies
            .AsNoTracking()
            .Where(hierarchy => hierarchy.MapId == mapId)
            .Select(hierarchy => hierarchy.Path.ToString())
            .FirstOrDefaultAsync(ct);
        // When the path is empty the loop below has nothing to do, so only the map itself is
        // deleted.
        var descendantMapIds = new List<Guid>();

        if (!string.IsNullOrEmpty(descendantPath))
        {
            // The trailing dot restricts matches to true descendants. With the path "r.m", the
            // prefix "r.m." matches "r.m.x" but not "r.m" itself or a sibling "r.mz".
            var prefix = $"{descendantPath}.";
            // Every live hierarchy row except the map's own is loaded. The prefix test then runs
            // in memory with ordinal comparison on the string form of the path.
            var candidates = await dbContext.AnalyticHierarchies
                .AsNoTracking()
                .Where(hierarchy => hierarchy.MapId != mapId
                    && hierarchy.Map.DeletedOn == null)
                .Select(hierarchy => new
                {
                    hierarchy.MapId,
                    Path = hierarchy.Path.ToString(),
                    hierarchy.Depth
                })
                .ToListAsync(ct);

            // Ordering by descending depth deletes children before their parents.
            descendantMapIds = candidates
                .Where(candidate => candidate.Path.StartsWith(prefix, StringComparison.Ordinal))
                .OrderByDescending(candidate => candidate.Depth)
                .Select(candidate => candidate.MapId)
                .ToList();
        }

        var deletedMapIds = new List<Guid>();

        // Each call opens its own transaction and sends its own tree notifications.
        foreach (var descendantMapId in descendantMapIds)
        {
            await SoftDeleteMapAsync(descendantMapId, userId, ct);
            deletedMapIds.Add(descendantMapId);
        }

        // The root map goes last, after all of its descendants.
        await SoftDeleteMapAsync(mapId, userId, ct);
        deletedMapIds.Add(mapId);

        return deletedMapIds;
    }

    /// <summary>
    /// Clears a map's soft deletion and restores its branches and projections in one transaction.
    /// Restoring a map that is not deleted does nothing.
    /// </summary>
    public async Task RestoreMapAsync(
        Guid mapId,
        Guid userId,
        CancellationToken ct = default)
    {
        // Restore fails if any of its steps fails.
        using var transaction = await dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            // IgnoreQueryFilters is needed so that soft-deleted rows can be found at all.
            var map = await dbContext.Maps
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(m => m.Id == mapId, ct);

            if (map is null)
            {
                logger.LogWarning("Map {MapId} not found for restore", mapId);
                throw new MapNotFoundException(mapId);
            }

            // Nothing has been written at this point, so returning early just disposes of the
            // uncommitted transaction.
            if (map.DeletedOn == null)
            {
                logger.LogWarning("Map {MapId} is not deleted, nothing to restore", mapId);
                return;
            }

            // Both deletion fields are cleared, and the restore is recorded as a modification by
            // the restoring user.
            map.DeletedOn = null;
            map.DeletedBy = null;
            map.LastModifiedBy = userId;
            map.LastModifiedOn = dateTimeProvider.UtcNow;

            // A zero count is logged but does not stop the restore.
            var restoredBranches = await branchMetadataStore.RestoreBranchesByAggregateId(mapId, ct);
            if (restoredBranches == 0)
            {
                logger.LogWarning("Restore requested for map {MapId}, but no branches were affected", mapId);
            }

            // The Map changes are saved before the projections are restored, and both happen
            // inside the transaction that is committed next.
            await dbContext.SaveChangesAsync(ct);
            await projectionsService.RestoreMapProjectionsAsync(mapId, ct);
            await transaction.CommitAsync(ct);

            logger.LogInformation("Restored map {MapId}. Branches={Branches}", mapId, restoredBranches);
        }
        catch(Exception ex)
        {
            // A failure in any step undoes the whole restore, and the exception is rethrown.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Starts editing a map by creating a new branch from a specific parent version.
    /// </summary>
    /// <param name="mapId">The identifier of the map to start editing.</param>
    /// <param name="parentBranchId">The identifier of the branch to fork from.</param>
    /// <param name="parentVersion">The version number on the parent branch to fork from.</param>
    /// <param name="userId">The identifier of the user starting the edit session (used for metadata).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The identifier of the newly created draft branch.</returns>
    public async Task<Guid> StartEditingAsync(Guid mapId, Guid parentBranchId, long parentVersion, Guid userId, 
        CancellationToken ct = default)
    {
        // Create a new branch using the branch service
        var approval = await settingsService.IsApprovalEnabled(ct);
        // The fork gets an empty name. The approval setting is read first and passed on, so the
        // branch service can apply the approval rules when it creates the draft.
        var branch = await branchService.ForkAsync(
            mapId,
            parentBranchId,
            parentVersion,
            string.Empty,
            userId: userId,
            isAgeementEnabled: approval,
            ct: ct);

        logger.LogInformation(
            "User {UserId} started editing Map {MapId} from Branch {ParentBranchId} @ Version {ParentVersion}. New draft branch: {DraftBranchId}",
            userId,
            mapId,
            parentBranchId,
            parentVersion,
            branch.Id);

        // Only the id of the new draft is returned; its details stay with the branch service.
        return branch.Id;
    }

    /// <summary>
    /// Applies property actualization data to a specific draft branch of a map.
    /// </summary>
    public async Task<int> ApplyPropertyActualizationAsync(
        Guid mapId,
        Guid draftBranchId,
        PropertyActualizationData actualizationData,
        IPropertyActualizationService actualizationService,
        Guid userId,
        CancellationToken ct = default)
    {
        // When there are no actions, the method returns 0 before loading any aggregate.
        if (actualizationData.NullifyActions.Count == 0 && actualizationData.UpdateActions.Count == 0)
            return 0;

        // This id tags the repository save made below.
        var operationId = Guid.NewGuid();

        // long.MaxValue asks for the aggregate at its latest version on the branch.
        var map = await repository.LoadAsync(mapId, draftBranchId, long.MaxValue, ct);
        // Unlike the batch path, a missing aggregate here is only logged, and 0 is returned.
        if (map is null)
        {
            logger.LogWarning("Map {MapId} not found in branch {BranchId} for actualization", mapId, draftBranchId);
            return 0;
        }

        // The acting user is set before the actualization service touches the aggregate.
        map.SetActingUser(userId);

        // The service returns how many properties it changed on the aggregate.
        var changesApplied = await actualizationService.ApplyActualizationAsync(map, actualizationData, ct);

        // Nothing is persisted when no property changed. Otherwise the outbox message is staged,
        // the events are saved to the event store, and SaveChangesAsync writes the staged outbox
        // row.
        if (changesApplied > 0)
        {
            var events = map.GetUncommittedEvents();
            await AddProjectionMessageAsync(mapId, draftBranchId, events, ct);
            await repository.SaveAsync(map, operationId, ct);
            await dbContext.SaveChangesAsync(ct);
            logger.LogInformation(
                "Applied property actualization to Map {MapId} Branch {BranchId}: {ChangesApplied} properties updated",
                mapId,
                draftBranchId,
                changesApplied);
        }

        // Returns the change count, or 0 on either early exit.
        return changesApplied;
    }

    // ===== PUBLISH / BRANCH OPERATIONS =====

    public Task<PublishResultDto> PublishDraftAsync(
        Guid mapId,
        Guid targetBranchId,
        Guid userId,
        CancellationToken ct = default)
     => mergeService.PublishDraftAsync(mapId, targetBranchId, userId, isApproved: false, ct: ct);

    /// <summary>
    /// Discarding is handled entirely by DiscardService.
    /// </summary>
    public Task DiscardDraftAsync(Guid mapId, Guid draftBranchId, Guid userId, CancellationToken ct = default)
        => discardService.DiscardDraftAsync(mapId, draftBranchId, userId, ct);

    /// <summary>
    /// The target published branch id is passed through to the store. The returned count is logged
    /// only when it is positive.
    /// </summary>
    public async Task<int> CollapseRemainingDraftsAsync(Guid mapId, Guid userId, Guid targetPublishedBranchId, CancellationToken ct = default)
    {
        var deleted = await branchMetadataStore.SoftDeleteAllDraftBranchesAsync(mapId, userId, targetPublishedBranchId, ct);
        if (deleted > 0)
        {
            logger.LogInformation("Collapsed {DeletedCount} remaining draft branches for MapId {MapId} after publish", deleted, mapId);
        }
        return deleted;
    }

    /// <summary>
    /// Returns false both for an unknown branch and for a branch that belongs to a different map.
    /// </summary>
    public async Task<bool> BranchExistsAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
    {
        // Branch metadata is read from the store, not from the aggregate.
        var info = await branchMetadataStore.GetBranchInfoAsync(branchId, ct);
        return info != null && info.MapId == mapId;
    }

    /// <summary>
    /// Answered directly by the branch metadata store.
    /// </summary>
    public Task<bool> IsBranchPublishedAsync(Guid branchId, CancellationToken ct = default)
        => branchMetadataStore.IsBranchPublishedAsync(branchId, ct);

    /// <summary>
    /// The branch metadata store decides which draft counts as the latest.
    /// </summary>
    public Task<bool> IsLatestDraftBranchAsync(Guid mapId, Guid branchId, CancellationToken ct = default)
        => branchMetadataStore.IsLatestDraftBranchAsync(mapId, branchId, ct);

    /// <summary>
    /// Lists the draft branches and published versions of a map for display. The latest draft is
    /// the one with the greatest CreatedAt.
    /// </summary>
    public async Task<MapBranchesOverviewDto> GetBranchesOverviewAsync(Guid mapId, CancellationToken ct = default)
    {
        var draftBranches = (await branchMetadataStore.GetAllDraftBranchesAsync(mapId, ct)).ToList();
        // MaxBy returns null for an empty list, so with no drafts latestDraftId is null and no
        // draft gets IsLatest.
        var latestDraftId = draftBranches.MaxBy(b => b.CreatedAt)?.Id;

        // Drafts keep the order the store returned them in; Label is always null here.
        var drafts = draftBranches.Select(b => new DraftBranchDto
        {
            BranchId = b.Id,
            CreatedAt = b.CreatedAt,
            Variant = b.Variant,
            IsLatest = b.Id == latestDraftId,
            Label = null
        }).ToList(); // No re-sort — draft.IsLatest already identifies the real latest draft

        // Published versions are read from their own repository, not from branch metadata.
        var publishedVersions = await publishedVersionRepository.GetPublishedVersionsAsync(mapId, ct);

        // There is one approval-process lookup per map, not one per version.
        var approvalProcess = await dbContext.ApprovalProcesses.AsNoTracking().FirstOrDefaultAsync(ap => ap.MapId == mapId, ct);

        // Every version gets the same IsApproved value: true whenever the map has any approval
        // process row. BranchId and SourceBranchId both take the version's source branch.
        var versions = publishedVersions.Select(v => new PublishedVersionDto
        {
            BranchId        = v.SourceBranchId,
            VersionNumber   = v.VersionNumber,
            Timestamp       = v.Timestamp,
            SourceBranchId  = v.SourceBranchId,
            IsApproved      = approvalProcess is not null
        }).ToList();

        // The DTO pairs the draft list with the published versions.
        return new MapBranchesOverviewDto
        {
            MapId             = mapId,
            Drafts            = drafts,
            PublishedVersions = versions
        };
    }

    /// <summary>
    /// Creates a new branch from a specific parent branch/version (NEW Strategy).
    /// </summary>
    public async Task<Guid> ForkMapAsync(
        Guid mapId,
        Guid sourceBranchId,
        long version,
        string newBranchName,
        Guid userId,
        CancellationToken ct = default)
    {
        // The approval setting is read first and passed on, as in StartEditingAsync, but here the
        // caller supplies the branch name.
        var approval = await settingsService.IsApprovalEnabled(ct);
        var branch = await branchService.ForkAsync(
            mapId,
            sourceBranchId,
            version,
            newBranchName,
            userId: userId,
            isAgeementEnabled: approval,
            ct: ct);

        // The caller gets only the id of the new branch.
        return branch.Id;
    }

    /// <summary>
    /// Materializes the commands once, unless they already form a collection, and delegates to the
    /// builder overload with a builder that ignores the aggregate.
    /// </summary>
    public async Task<(long NewVersion, Guid OperationId)> ApplyBatchChangesToDraftAsync(
        UserDto user,
        Guid mapId,
        Guid draftBranchId,
        IEnumerable<BaseMapCommand> commands,
        bool useHotLayer = true,
        CancellationToken ct = default)
    {
        // Materializing here keeps the sequence from being enumerated again inside the serialized
        // section.
        var commandList = commands as ICollection<BaseMapCommand> ?? commands.ToList();
        // The lambda ignores the aggregate it receives and always returns the fixed list.
        return await ApplyBatchChangesToDraftAsync(user, mapId, draftBranchId, _ => commandList, useHotLayer, ct);
    }

    /// <summary>
    /// Use this overload when the commands depend on the current state, because the builder
    /// receives the aggregate only after it has been loaded inside the serialized section.
    /// </summary>
    public async Task<(long NewVersion, Guid OperationId)> ApplyBatchChangesToDraftAsync(
        UserDto user,
        Guid mapId,
        Guid draftBranchId,
        Func<MapAggregate, ICollection<BaseMapCommand>> buildCommands,
        bool useHotLayer = true,
        CancellationToken ct = default)
    {
        // All of the work runs through commandSerializer.ExecuteAsync, keyed by map and branch,
        // and its result is passed back unchanged.
        return await commandSerializer.ExecuteAsync(mapId, draftBranchId, async () =>
        {
            // The internal method does the loading, dispatching, persisting and notifying.
            return await ApplyBatchChangesToDraftInternalAsync(user, mapId, draftBranchId, buildCommands, useHotLayer, ct);
        }, ct);
    }

    /// <summary>
    /// Rejects published branches and loads the latest aggregate. It then builds and preprocesses
    /// the commands, dispatches them one by one, and persists the events together with one outbox
    /// message. Notifications go out only after that persistence step.
    /// </summary>
    private async Task<(long NewVersion, Guid OperationId)> ApplyBatchChangesToDraftInternalAsync(
        UserDto user,
        Guid mapId,
        Guid draftBranchId,
        Func<MapAggregate, ICollection<BaseMapCommand>> buildCommands,
        bool useHotLayer,
        CancellationToken ct)
    {
        // Ensure published branch is not modified in place anymore
        var publishedVersions = await publishedVersionRepository.GetPublishedVersionsAsync(mapId, ct);
        // A branch that is the source of any published version is refused with
        // InvalidOperationException before anything is loaded.
        if (publishedVersions.Any(v => v.SourceBranchId == draftBranchId))
        {
            logger.LogError("Cannot apply batch changes: Draft branch {DraftBranchId} is published.", draftBranchId);
            throw new InvalidOperationException($"Draft branch {draftBranchId} is published.");
        }

        // Hot Layer is used only while users are present on the branch
        var hasActiveUsers = presenceTracker != null
            && await presenceTracker.GetUserCountAsync(mapId, draftBranchId, ct) > 0;
        // The hot layer is used only if the caller allowed it and the presence tracker reports at
        // least one user. Without a tracker, every batch goes to the event store.
        useHotLayer = useHotLayer && hasActiveUsers;

        // The aggregate is loaded at its latest version on the draft branch. A null result throws,
        // because commands cannot be applied without history.
        var map = await repository.LoadAsync(mapId, draftBranchId, long.MaxValue, ct);
        if (map == null)
        {
            logger.LogError("Cannot apply batch changes: MapAggregate {MapId} could not be loaded for draft branch {DraftBranchId}. " +
                            "Branch might exist but aggregate history is missing or invalid.", mapId, draftBranchId);
            throw new AggregateNotFoundException($"Map aggregate {mapId} could not be loaded for draft branch {draftBranchId}. Ensure the branch and its history are valid.");
        }
        // The acting user is set before any command is dispatched.
        map.SetActingUser(user.Id);
        logger.LogDebug("Loaded Map {MapId}, Branch {DraftBranchId} at Version {CurrentVersion} before applying batch. UseHotLayer={UseHotLayer}", mapId, draftBranchId, map.Version, useHotLayer);

        // The builder runs against the aggregate that was just loaded.
        var commandList = buildCommands(map);

        logger.LogInformation("Attempting to apply batch of {CommandCount} commands to Map {MapId}, Branch {DraftBranchId}",
            commandList.Count, mapId, draftBranchId);

        // Pre-load notation styles once for the entire batch (avoids N+1 DB queries per command)
        var hasCreateCommands = commandList.Any(cmd => cmd is AddNodeMapCommand or AddConnectorMapCommand);
        // Notation styles are loaded only when the batch adds nodes or connectors. Otherwise the
        // empty context is passed to the dispatcher.
        var notationStylesContext = hasCreateCommands
            ? await LoadNotationStylesAsync(map.Notation, ct)
            : NotationStylesContext.Empty;

        // Pre-load notation default properties once for the entire batch
        var propertyWithDefaultValueContext = new PropertyWithDefaultValueContext(
            map.Notation, map.Level, commandList, dbContext);

        // Pre-evaluate property access once for the entire batch
        var propertyAccessEvaluationContext = commandDispatcher.CreatePropertyAccessContext(user, commandList);

        // Each ApplyBatchChangesToDraftAsync call has its own operation scope for optimistic concurrency
        // Multiple concurrent calls for different users will each get their own operationId
        var operationId = Guid.NewGuid();
        // Holds the ActionId of a failed command. A failure rethrows right away, so at most one id
        // is added and the notification code below is never reached.
        var failCommandProcessIds = new List<Guid>();

        // Enrich Undo AddNodeCommands with properties from event history
        var processedCommands = await EnrichUndoAddNodeCommandsAsync(
            mapId, draftBranchId, commandList, ct);

        // Merge consecutive PropertyValueTo commands and eliminate redundant operations
        static (Guid From, Guid To)? ConnectorLookup(Guid cid, MapAggregate a)
        {
            var conn = a.Connectors.FirstOrDefault(c => c.ConnectorId == cid);
            return conn == null ? null : (conn.FromNodeId, conn.ToNodeId);
        }
        // The preprocessor can drop or merge commands. The connector lookup gives it a connector's
        // endpoints from the current aggregate, or null when the id is unknown.
        var mergedCommands = BatchCommandPreprocessor.Process(processedCommands,
            cid => ConnectorLookup(cid, map));

        // Only a batch that changed size is logged, with the number of commands removed.
        if (mergedCommands.Count != commandList.Count)
        {
            logger.LogInformation(
                "BatchCommandPreprocessor: {OriginalCount} → {ProcessedCount} commands for Map {MapId} (removed {RemovedCount} redundant)",
                commandList.Count, mergedCommands.Count, mapId, commandList.Count - mergedCommands.Count);
        }

        // Counts successful dispatches so the logs show a one-based position.
        int commandIndex = 0;
        foreach (var command in mergedCommands)
        {
            logger.LogDebug("Applying command #{Index} ({CommandType}) to Map {MapId}, Branch {DraftBranchId}",
                commandIndex + 1, command.GetType().Name, mapId, draftBranchId);

            try
            {
                // All commands share the three contexts prepared above. The trailing false is
                // passed on to the dispatcher as it stands.
                await commandDispatcher.DispatchAsync(
                    user, map, command, notationStylesContext,
                    propertyWithDefaultValueContext, propertyAccessEvaluationContext, ct, false);
                commandIndex++;
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging. The persistence steps below never run,
                // so the events already applied to this local aggregate are not saved.
                failCommandProcessIds.Add(command.ActionId);

                logger.LogError(ex, "Error applying command #{Index} ({CommandType}) in batch for Map {MapId}, Branch {DraftBranchId}. Command Data: {@CommandData}",
                    commandIndex + 1, command.GetType().Name, mapId, draftBranchId, command);
                throw; // Re-throw to be caught by MapHub/ApplyChangesUseCase
            }
        }

        // Get uncommitted events once before persistence (avoid double list creation)
        var uncommittedEvents = map.GetUncommittedEvents();

        // On the hot-layer path the repository reports success or failure. According to its log
        // text it falls back to the event store, so the outbox row is staged and saved in either
        // case.
        if (useHotLayer)
        {
            // Save to Hot Layer: fast, but events will be merged to EventStore by background job
            var hotLayerResult = await repository.SaveToHotLayerAsync(map, operationId, ct);
            if (!hotLayerResult.Success)
            {
                // Hot Layer save failed - events saved to EventStore as fallback
                logger.LogWarning(
                    "Hot Layer save failed, events saved to EventStore as fallback: MapId={MapId}, Error={Error}",
                    mapId, hotLayerResult.Error);
            }

            // Add projection messages and save everything in single transaction (1 DB roundtrip)
            await AddProjectionMessageAsync(mapId, draftBranchId, uncommittedEvents, ct);
            // One SaveChangesAsync writes the outbox row staged just above.
            await dbContext.SaveChangesAsync(ct);

            logger.LogDebug(
                "Saved {Count} events to Hot Layer: MapId={MapId}, BranchId={BranchId}",
                hotLayerResult.EventCount, mapId, draftBranchId);
        }
        else
        {
            // Standard path: Events go directly to EventStore
            // All saves within a single transaction for atomicity
            await dbContext.ExecuteTransactionAsync(async (_, token) =>
            {
                // Outbox staging, the event store save and SaveChangesAsync run in one
                // transaction, so the events and their outbox row commit together.
                await AddProjectionMessageAsync(mapId, draftBranchId, uncommittedEvents, token);
                await repository.SaveAsync(map, operationId, token);
                await dbContext.SaveChangesAsync(token);
            }, null, ct);
        }

        // map.Version now reflects the newly applied events, whichever store they went to.
        logger.LogInformation("Successfully applied batch of {CommandCount} commands to Map {MapId}, Branch {DraftBranchId}. New Version: {NewVersion}, UseHotLayer={UseHotLayer}",
            commandList.Count, mapId, draftBranchId, map.Version, useHotLayer);

        // Notify SignalR about changes (only for commands that didn't fail)
        var succeededCommands = commandList
            .Where(c => !failCommandProcessIds.Contains(c.ActionId))
            .ToList();

        // Detect tree structure changes (new nodes/connectors) for sidebar synchronization
        var isTreeChanged = uncommittedEvents.Any(e =>
            e is NodeAddedToMap or NodeRemovedFromMap or NestedMapLinked or NestedMapUnlinked);

        // Compute de-duplicated hierarchy node IDs affected by property changes during this batch.
        var affectedInheritanceNodeIds = ComputeAffectedInheritanceNodeIds(map, succeededCommands);

        // The broadcast lists the commands as they were received, before preprocessing merged any.
        // Empty lists are sent as null, and IsTreeChanged is true only when nodes or nested-map
        // links were added or removed.
        await signalRService.MapUpdateEvent(new MapUpdateEventView
        {
            MapId = mapId,
            BranchId = draftBranchId,
            SucceededCommands = succeededCommands.Count > 0 ? succeededCommands : null,
            FailActionIds = failCommandProcessIds.Count > 0 ? failCommandProcessIds.Select(id => id.ToString()).ToList() : null,
            IsTreeChanged = isTreeChanged,
            AffectedInheritanceNodeIds = affectedInheritanceNodeIds
        }, ct);

        // Callout refreshes run after the main broadcast and cannot fail the batch, because each
        // one catches its own errors.
        await NotifyCalloutPropsChangedAsync(map, mapId, draftBranchId, uncommittedEvents, ct);

        // Returns the aggregate version after the batch, plus the operation id used for the save.
        return (map.Version, operationId);
    }

    /// <summary>
    /// Handles two cases. Callouts whose property templates were attached or detached get the ids
    /// that are valid for their node's type. Callouts on nodes whose type changed are filtered
    /// against the templates of the new type. Both cases resolve property values when ids remain
    /// and send a SignalR event per callout.
    /// </summary>
    private async Task NotifyCalloutPropsChangedAsync(
        MapAggregate map,
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<DomainEvent> events,
        CancellationToken ct)
    {
        // Case 1: PropertyTemplateAttachedToCallout / PropertyTemplateDetachedFromCallout
        var calloutIds = events
            .Select(e => e switch
            {
                PropertyTemplateAttachedToCallout a => a.CalloutId,
                PropertyTemplateDetachedFromCallout d => d.CalloutId,
                _ => Guid.Empty
            })
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Case 2: NodeTypeChanged — notify callouts on that node with templates valid for the new type
        var nodeTypeChangedEvents = events.OfType<NodeTypeChanged>().ToList();

        // The map level is queried only when at least one callout or node-type event is present.
        if (calloutIds.Count == 0 && nodeTypeChangedEvents.Count == 0)
            return;

        // The level is needed to match node templates, and a missing map reads as level 0.
        var mapLevel = await dbContext.Maps
            .AsNoTracking()
            .Where(m => m.Id == mapId)
            .Select(m => (int)m.Level)
            .FirstOrDefaultAsync(ct);

        if (calloutIds.Count > 0)
        {
            // Callouts that are no longer on the map are dropped. A callout whose node is missing
            // maps to a null type.
            var nodeTypeByCalloutId = calloutIds
                .Select(id => map.Callouts.FirstOrDefault(c => c.CalloutId == id))
                .Where(c => c != null)
                .ToDictionary(c => c!.CalloutId, c => map.Nodes.FirstOrDefault(n => n.NodeId == c!.NodeId)?.Type);

            // The distinct non-null node types decide which templates the query below has to
            // fetch.
            var involvedNodeTypes = nodeTypeByCalloutId.Values
                .Where(t => t != null)
                .Distinct()
                .ToList();

            // Stays empty when no involved callout has a known node type, so no template query is
            // made.
            var validIdsByNodeType = new Dictionary<string, HashSet<int>>();
            if (involvedNodeTypes.Count > 0)
            {
                // Templates are matched by map level and element name, then grouped into one set
                // of property template ids per node type.
                var templates = await dbContext.NodeTemplates
                    .AsNoTracking()
                    .Where(nt => nt.Level.LevelNumber == mapLevel && nt.NotationElement != null && involvedNodeTypes.Contains(nt.NotationElement.Name))
                    .Select(nt => new
                    {
                        NodeTypeName = nt.NotationElement.Name,
                        TemplateIds = nt.PropertyTemplates.Select(pt => pt.Id).ToList()
                    })
                    .ToListAsync(ct);

                validIdsByNodeType = templates
                    .GroupBy(x => x.NodeTypeName)
                    .ToDictionary(g => g.Key, g => g.SelectMany(x => x.TemplateIds).ToHashSet());
            }

            // Each callout is looked up again on the aggregate, and any that are gone are skipped.
            foreach (var calloutId in calloutIds)
            {
                var callout = map.Callouts.FirstOrDefault(c => c.CalloutId == calloutId);
                if (callout == null) continue;

                // A callout with no template ids is treated as having an empty list.
                var propertyTemplateIds = callout.PropertyTemplateIds ?? [];

                var nodeType = nodeTypeByCalloutId.GetValueOrDefault(calloutId);
                // The ids are filtered only when the node type is known and has templates. For
                // example, ids {1,2,3} with valid ids {2,3,9} give {2,3}; with no matching type,
                // all three pass through unfiltered.
                var involvedPropertyTemplateIds = nodeType != null && validIdsByNodeType.TryGetValue(nodeType, out var validIds)
                    ? propertyTemplateIds.Where(validIds.Contains).ToList()
                    : propertyTemplateIds.ToList();

                // A failure for one callout is logged and the loop continues with the next.
                try
                {
                    // Property values are resolved only for a non-empty id list; otherwise the
                    // event is sent with the empty list and no values.
                    if (involvedPropertyTemplateIds.Count > 0)
                    {
                        var props = await calloutPropertyService.ResolveCalloutPropsAsync(
                            mapId, branchId, callout.NodeId, involvedPropertyTemplateIds, ct);
                        await signalRService.CalloutsChangePropsEvent(calloutId, involvedPropertyTemplateIds, props, ct);
                    }
                    else
                    {
                        await signalRService.CalloutsChangePropsEvent(calloutId, involvedPropertyTemplateIds, ct);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "Failed to notify callout props change for Callout {CalloutId}, Map {MapId}",
                        calloutId, mapId);
                }
            }
        }

        // When there are no node-type events, the callout pass above was the whole job.
        if (nodeTypeChangedEvents.Count == 0)
            return;

        foreach (var nodeTypeChangedEvent in nodeTypeChangedEvents)
        {
            // Only callouts on the retyped node that hold at least one template id are affected.
            var callouts = map.Callouts
                .Where(c =>
                    c.NodeId == nodeTypeChangedEvent.NodeId &&
                    c.PropertyTemplateIds != null && c.PropertyTemplateIds.Count > 0)
                .ToList();

            if (callouts.Count == 0) continue;

            // Runs one template query per node-type event, using the node's new type name and the
            // map level.
            var validTemplateIds = await dbContext.NodeTemplates
                .AsNoTracking()
                .Where(nt => nt.Level.LevelNumber == mapLevel &&
                             nt.NotationElement != null &&
                             nt.NotationElement.Name == nodeTypeChangedEvent.NewNodeType)
                .Select(nt => nt.PropertyTemplates.Select(pt => pt.Id).ToList())
                .ToListAsync(ct);

            // All template ids valid for the new type are flattened into one set.
            var validIds = validTemplateIds.SelectMany(ids => ids).ToHashSet();

            foreach (var callout in callouts)
            {
                // The null-forgiving operator is safe here because the filter above keeps only
                // callouts with template ids.
                var involvedPropertyTemplateIds = callout.PropertyTemplateIds!.Where(validIds.Contains).ToList();

                // Errors are handled per callout, as in the first case.
                try
                {
                    if (involvedPropertyTemplateIds.Count > 0)
                    {
                        var props = await calloutPropertyService.ResolveCalloutPropsAsync(
                            mapId, branchId, callout.NodeId, involvedPropertyTemplateIds, ct);
                        await signalRService.CalloutsChangePropsEvent(
                            callout.CalloutId, involvedPropertyTemplateIds, props, ct);
                    }
                    else
                    {
                        await signalRService.CalloutsChangePropsEvent(callout.CalloutId, involvedPropertyTemplateIds, ct);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "Failed to notify callout props change on NodeTypeChanged for Callout {CalloutId}, Map {MapId}",
                        callout.CalloutId, mapId);
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task<PublishResultDto> PublishDraftAsNewMainlineAsync(
        Guid mapId,
        Guid branchId,
        Guid userId,
        CancellationToken ct = default)
    {
        // Makes the same merge-service call as PublishDraftAsync, with isApproved false.
        return await mergeService.PublishDraftAsync(mapId, branchId, userId, isApproved: false, ct);
    }

    /// <summary>
    /// Loads the aggregate at the requested version or below; the log records the version actually
    /// reached.
    /// </summary>
    public async Task<MapAggregate?> GetMapVersionAsync(
        Guid mapId,
        Guid branchId,
        long version,
        CancellationToken ct = default)
    {
        // The repository is asked for the state at or below the given version.
        var aggregate = await repository.LoadAsync(mapId, branchId, version, ct);
        if (aggregate != null)
        {
            logger.LogDebug("Loaded Map {MapId} at version {LoadedVersion} (requested <= {RequestedVersion}) from branch {BranchId}",
                mapId, aggregate.Version, version, branchId);
        } else {
            logger.LogWarning("Map {MapId} at requested version <= {RequestedVersion} from branch {BranchId} not found or history insufficient.",
                mapId, version, branchId);
        }
        // Returns null when no history is found.
        return aggregate;
    }

    /// <summary>
    /// Creates main branch record in MapBranch table with default values and guid
    /// </summary>
    /// <param name="forAggregateId">The identifier of the aggregate for which to create a branch.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns></returns>
    private async Task<BranchInfo> CreateDraftBranchAsync(Guid forAggregateId, CancellationToken ct)
    {
        // Builds a root branch whose ltree path is just its own id's label, forked at version 0,
        // and saves it through the metadata store with no parent.
        logger.LogInformation("Draft branch metadata not found, creating it.");

        var branchId = Guid.NewGuid();
        // ForkedAtVersion 0 marks the branch as the map's starting line.
        var draftBranch = new BranchInfo
        {
            Id = branchId,
            Path = branchId.ToLTreeLabel(),
            MapId = forAggregateId,
            ForkedAtVersion = 0, // A new branch initially starts from version 0.
            CreatedAt = dateTimeProvider.UtcNow
        };

        // The null argument is passed to the store as it stands.
        await branchMetadataStore.SaveBranchInfoAsync(draftBranch, null, ct);

        // The new branch id is logged so it can be matched with the map that owns it.
        logger.LogInformation("Created main branch metadata with ID {BranchId}", branchId);

        // The caller uses this branch id when creating the aggregate.
        return draftBranch;
    }

    /// <summary>
    /// Adds a projection message to the outbox for async processing with automatic sequence number generation.
    /// SequenceNumber ensures deterministic event order during batch processing.
    /// </summary>
    private async Task AddProjectionMessageAsync(
        Guid aggregateId,
        Guid branchId,
        IReadOnlyCollection<DomainEvent> events,
        CancellationToken ct = default)
    {
        // Only skip if no events at all
        if (events.Count == 0)
        {
            // An empty event list adds no outbox row and consumes no sequence number.
            return;
        }

        // Get the highest sequence number for this aggregate to maintain ordering.
        // Must filter by aggregateId to prevent interleaving events from different maps.
        var lastSequenceNumber = await dbContext.ProjectionOutbox
            .Where(x => x.AggregateId == aggregateId)
            .MaxAsync(x => (long?)x.SequenceNumber, ct) ?? 0;
        // The number continues the per-aggregate sequence: if the largest stored number is 7, the
        // new message gets 8, and the first message for an aggregate gets 1.
        var nextSequenceNumber = lastSequenceNumber + 1;

        // Serialize all events in the batch to one JSON (once, reuse for processing)
        var eventsJson = JsonSerializer.Serialize(events, _jsonOptions);
        
        // Monitor for very large operations (1MB+ JSON)
        if (eventsJson.Length > 1_000_000)
        {
            // The size is the character count divided by 1024 twice with integer division. For
            // example, 3,500,000 characters is reported as 3.
            logger.LogWarning("Large operation detected: {EventCount} events, Size: {SizeBytes}MB, AggregateId: {AggregateId}",
                events.Count, eventsJson.Length / 1024 / 1024, aggregateId);
        }

        // The message carries the aggregate and branch, the batched event JSON, the current time
        // and the sequence number.
        var message = new ProjectionMessage
        {
            AggregateId = aggregateId,
            BranchId = branchId,
            EventsJson = eventsJson, // All events batched in one JSON
            OccurredAt = DateTimeOffset.UtcNow,
            SequenceNumber = nextSequenceNumber
        };

        // This only stages the message; it is written when the caller runs SaveChangesAsync.
        dbContext.ProjectionOutbox.Add(message);
    }

    /// <summary>
    /// Loads notation styles once using AsNoTracking queries to avoid
    /// entity tracking and per-command DB round-trips.
    /// </summary>
    private async Task<NotationStylesContext> LoadNotationStylesAsync(string notationName, CancellationToken ct)
    {
        // The notation name is compared case-insensitively by lower-casing both sides.
        var notation = await dbContext.Notations
            .AsNoTracking()
            .FirstOrDefaultAsync(n => n.Name.ToLower() == notationName.ToLower(), ct);

        if (notation == null)
        {
            logger.LogWarning("Notation '{NotationName}' not found, using empty styles context", notationName);
            // An unknown notation gives the empty styles context instead of an error, so the
            // dispatcher falls back to whatever it does without styles.
            return NotationStylesContext.Empty;
        }

        // Elements and connectors are both filtered to the notation found above.
        var notationElements = await displaySettingsService.GetNotationElements(
            ct, ne => ne.NotationId == notation.Id);

        var notationConnectors = await displaySettingsService.GetNotationConnectors(
            ct, nc => nc.NotationId == notation.Id);

        logger.LogDebug(
            "Loaded notation styles for '{NotationName}': {ElementCount} elements, {ConnectorCount} connectors",
            notationName, notationElements.Count, notationConnectors.Count);

        // The context holds both lists for the whole batch.
        return new NotationStylesContext(notationElements, notationConnectors);
    }

    /// <summary>
    /// Collects unique hierarchy node IDs whose properties may have changed during a batch.
    /// Only ROAD and HIERARCHY_GROUPER node IDs are included — only hierarchy nodes hold
    /// InheritanceNodeId link and can be affected by cascade updates.
    /// </summary>
    private static IReadOnlyCollection<Guid>? ComputeAffectedInheritanceNodeIds(
        MapAggregate map,
        List<BaseMapCommand> succeededCommands)
    {
        // Collects the nodes that were targeted by a successful property update in this batch.
        var changedNodeIds = succeededCommands
            .OfType<UpdatePropertyValueToNodeMapCommand>()
            .Select(c => c.NodeId)
            .ToHashSet();

        // Null is returned, not an empty list, so the SignalR view leaves the field unset.
        if (changedNodeIds.Count == 0) return null;

        var hierarchyNodeIds = new HashSet<Guid>();

        foreach (var node in map.Nodes)
        {
            // Of the updated nodes, only those for which IsRoad returns true count as hierarchy
            // nodes.
            if (changedNodeIds.Contains(node.NodeId) && MapServiceHelpers.IsRoad(node.Type))
                hierarchyNodeIds.Add(node.NodeId);
        }

        if (hierarchyNodeIds.Count == 0) return null;

        var affectedChildNodeIds = new HashSet<Guid>();
        // The result holds the child nodes grouped under those hierarchy nodes, not the hierarchy
        // nodes themselves. For example, updating road R with children A and B, whose GroupId is
        // R, yields {A, B}.
        foreach (var node in map.Nodes)
        {
            if (node.GroupId.HasValue && hierarchyNodeIds.Contains(node.GroupId.Value))
                affectedChildNodeIds.Add(node.NodeId);
        }

        // Null again when the updated hierarchy nodes have no children.
        return affectedChildNodeIds.Count > 0 ? affectedChildNodeIds.ToList() : null;
    }

    /// <summary>
    /// Pre-processes batch commands: for AddNodeMapCommand with IsUndo=true and null properties,
    /// tries to restore properties from event history (NodeRemovedFromMap event).
    /// Used for dragout restore when ConnectorMapElementView.Properties is null.
    /// </summary>
    private async Task<List<BaseMapCommand>> EnrichUndoAddNodeCommandsAsync(
        Guid mapId,
        Guid branchId,
        ICollection<BaseMapCommand> commands,
        CancellationToken ct)
    {
        // Only undo add-node commands with no properties need enrichment.
        var undoAddNodeCommands = commands
            .OfType<AddNodeMapCommand>()
            .Where(c => c.IsUndo && (c.Properties == null || c.Properties.Count == 0))
            .ToList();

        // With nothing to enrich, a List is returned as the same instance and any other collection
        // is copied into a new list.
        if (undoAddNodeCommands.Count == 0)
            return commands as List<BaseMapCommand> ?? commands.ToList();

        // Load events + Hot Layer events for properties extraction
        var esEvents = await eventStore.LoadEventsAsync(mapId, branchId, long.MaxValue, ct);
        // Hot-layer events are appended after the event store events, so the removal search below
        // also covers removals not yet merged into the store.
        var hotLayerEvents = hotLayerStore != null
            ? (await hotLayerStore.LoadEventsAsync(mapId, branchId, null, ct)).Select(e => e.Event)
            : Enumerable.Empty<DomainEvent>();
        // The combined list is reused for every command that needs enrichment.
        var allEvents = esEvents.Concat(hotLayerEvents).ToList();

        // The result keeps the original command order.
        var result = new List<BaseMapCommand>(commands.Count);
        foreach (var command in commands)
        {
            if (command is AddNodeMapCommand addCmd && addCmd.IsUndo && (addCmd.Properties == null || addCmd.Properties.Count == 0))
            {
                // Each qualifying command triggers its own replay of the combined event list.
                var properties = ExtractNodePropertiesBeforeRemoval(allEvents, addCmd.NodeId, branchId);
                if (properties != null)
                {
                    logger.LogInformation(
                        "[UNDO] Restored {Count} properties for NodeId={NodeId} from event history",
                        properties.Count, addCmd.NodeId);
                    // The `with` expression makes a copy carrying the recovered properties, so the
                    // original command is left unchanged.
                    result.Add(addCmd with { Properties = properties });
                    continue;
                }

                // When no removal event is found, the command is kept as it came in.
                logger.LogWarning(
                    "[UNDO] Could not find NodeRemovedFromMap event for NodeId={NodeId}, using default properties",
                    addCmd.NodeId);
            }

            // All other commands are passed through untouched.
            result.Add(command);
        }

        return result;
    }

    /// <summary>
    /// Reconstructs node state by replaying all events up to (but not including) NodeRemovedFromMap,
    /// returns the node's properties at the time of removal.
    /// </summary>
    private static List<NodePropertyState>? ExtractNodePropertiesBeforeRemoval(
        List<DomainEvent> allEvents,
        Guid nodeId,
        Guid branchId)
    {
        // The list is scanned backwards, so the most recent removal of the node is used.
        var removalIndex = -1;
        for (int i = allEvents.Count - 1; i >= 0; i--)
        {
            if (allEvents[i] is NodeRemovedFromMap removed && removed.NodeId == nodeId)
            {
                removalIndex = i;
                break;
            }
        }

        // Null means the node was never removed in this history.
        if (removalIndex < 0) return null;

        // The replay uses a throwaway aggregate placed on the same branch, so the live aggregate
        // is never touched.
        var tempAggregate = new MapAggregate();
        ((IAggregateInternalSetter)tempAggregate).SetBranchId(branchId);
        IAggregateApplier applier = tempAggregate;

        // Only the events before the removal are applied. For events [add N, set property, remove
        // N, add N, remove N], the last removal is at index 4 and events 0 to 3 are replayed.
        foreach (var evt in allEvents.Take(removalIndex))
            applier.ApplyEvent(evt);

        // Returns the node's properties as they were just before removal, or null if the replay
        // does not contain the node.
        return tempAggregate.Nodes.FirstOrDefault(n => n.NodeId == nodeId)?.Properties;
    }
}
