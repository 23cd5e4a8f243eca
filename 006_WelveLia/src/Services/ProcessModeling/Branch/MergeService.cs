/*
 * Publishes a draft branch of a process map as a new published version. It first rejects branches
 * that are already published and force-compacts the source branch's Hot Layer into cold storage.
 * It then takes one of two paths based on the branch Variant. With Variant 1, it records a new
 * version on the draft branch itself. With any other Variant, it creates a fresh publish branch
 * under the nearest published ancestor and copies into it the events of every unpublished draft in
 * the chain. After the nested-map edges are written, the unit of work is committed together with a
 * projection message. Property freezing, snapshots and tree materialization run afterwards as
 * best-effort steps whose failures are only logged.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Branchs;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.Application.Exceptions;
using WelveLia.Services.ProcessModeling.Map;

namespace WelveLia.Services.ProcessModeling.Branch;

/// <summary>
/// Service responsible for publish and consolidation operations on process maps.
/// </summary>
public class MergeService : IMergeService
{
    #region Private Fields

    /// <summary>
    /// Branch metadata lookups: the published flag, BranchInfo (Variant, ParentBranchId, Path,
    /// MapLevel), and saving a new branch together with its published version.
    /// </summary>
    private readonly IBranchMetadataStore _branchStore;
    private readonly IEventStore _eventStore;
    private readonly ILogger<MergeService> _logger;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly IAggregateRepository<MapAggregate> _mapRepository;
    private readonly IPublishedVersionRepository _publishedVersionRepository;
    /// <summary>
    /// The transaction is committed only in CommitChangesAsync and rolled back by the outer catch
    /// of PublishDraftAsync.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IBranchInfoFactory _branchInfoFactory;
    private readonly ITreeMaterializerService _treeMaterializerService;
    private readonly IPropertyMaterializerService _propertyMaterializerService;
    private readonly IMapPropertyFreezeService _mapPropertyFreezeService;
    /// <summary>
    /// Called with force on the source branch and again on every draft branch in the consolidation
    /// chain.
    /// </summary>
    private readonly ICompactionService _compactionService;
    private readonly IProductLinkEdgeService _productLinkEdgeService;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="MergeService"/> class.
    /// </summary>
    public MergeService(
        IBranchMetadataStore branchStore,
        IEventStore eventStore,
        IAggregateRepository<MapAggregate> mapRepository,
        ILoggerFactory loggerFactory,
        IPublishedVersionRepository publishedVersionRepository,
        IUnitOfWork unitOfWork,
        IDateTimeProvider dateTimeProvider,
        IBranchInfoFactory branchInfoFactory,
        ITreeMaterializerService treeMaterializerService,
        IPropertyMaterializerService propertyMaterializerService,
        IMapPropertyFreezeService mapPropertyFreezeService,
        ICompactionService compactionService,
        IProductLinkEdgeService productLinkEdgeService)
    {
        _branchStore = branchStore;
        _eventStore = eventStore;
        _mapRepository = mapRepository;
        // The logger comes from the injected factory rather than being injected directly.
        _logger = loggerFactory.CreateLogger<MergeService>();
        _publishedVersionRepository = publishedVersionRepository;
        _unitOfWork = unitOfWork;
        _dateTimeProvider = dateTimeProvider;
        _branchInfoFactory = branchInfoFactory;
        _treeMaterializerService = treeMaterializerService;
        _propertyMaterializerService = propertyMaterializerService;
        _mapPropertyFreezeService = mapPropertyFreezeService;
        _compactionService = compactionService;
        _productLinkEdgeService = productLinkEdgeService;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Publishes a draft branch by creating a new version and consolidating events.
    /// </summary>
    /// <param name="aggregateId">The unique identifier of the map to publish.</param>
    /// <param name="sourceDraftBranchId">The identifier of the draft branch to publish.</param>
    /// <param name="userId">The identifier of the user performing the publication.</param>
    /// <param name="isApproved">True if this publish was triggered by approving a PR (the producing branch
    /// is already materialized and must be reused; the tree must NOT be rebuilt).</param>
    /// <param name="ct">Optional cancellation token.</param>
    /// <returns>A DTO containing information about the published version.</returns>
    public async Task<PublishResultDto> PublishDraftAsync(Guid aggregateId, Guid sourceDraftBranchId, Guid userId, bool isApproved = false, CancellationToken ct = default)
    {
        _logger.LogInformation("Starting draft publication for map {AggregateId} from branch {SourceDraftBranchId}", aggregateId, sourceDraftBranchId);

        try
        {
            // A branch that is already published cannot be a source; the ConflictException is
            // caught below, triggering a rollback, and then rethrown.
            bool isSourcePublished = await _branchStore.IsBranchPublishedAsync(sourceDraftBranchId, ct);
            if (isSourcePublished)
            {
                _logger.LogWarning("Cannot publish already published branch {BranchId}.", sourceDraftBranchId);
                throw new ConflictException("Cannot publish an already published branch.");
            }

            // This single BranchInfo drives the rest of the method: Variant picks the publish
            // path, and MapLevel feeds the template snapshot.
            BranchInfo sourceBranchInfo = await _branchStore.GetBranchInfoAsync(sourceDraftBranchId, ct);
            _logger.LogDebug("Retrieved branch information for {BranchId}: Variant={Variant}, ParentBranchId={ParentBranchId}", 
                sourceDraftBranchId, sourceBranchInfo.Variant, sourceBranchInfo.ParentBranchId);

            // ForceHotLayerCompaction - перемещает весь uncompacted контент из Hot Layer в cold storage
            // Source branch is always a mutable "draft" branch; force-sweep its Hot Layer
            // into cold storage before publishing.
            //
            // Compaction must fully succeed before the published version is committed.
            var compactionResult = await _compactionService.CompactAsync(
                aggregateId, sourceDraftBranchId, ct, force: true);
            // A failed compaction aborts the publish before any version is recorded, so the outer
            // catch rolls back with nothing half-written by this method.
            if (!compactionResult.Success)
            {
                throw new CompactionFailedException(aggregateId, sourceDraftBranchId, compactionResult.Error);
            }

            // Zero compacted events only means the Hot Layer held nothing for the branch; the
            // count affects logging and nothing else.
            if (compactionResult.EventsCompacted > 0)
            {
                _logger.LogInformation(
                    "Force-compacted {Count} events from Hot Layer before publish: Branch={BranchId}",
                    compactionResult.EventsCompacted, sourceDraftBranchId);
            }

            // Variant 1 reuses the source branch id as the publish branch and enqueues no events.
            // Any other Variant gets a newly generated branch id and the copied events. Both paths
            // return the published version number recorded by the repository.
            var (publishBranchId, publishedVersionNumber, eventsToEnqueue) = sourceBranchInfo.Variant switch
            {
                1L =>
                    await HandleDirectPublishAsync(aggregateId, sourceDraftBranchId, userId, isApproved, ct),
                _ =>
                    await HandleVariantPublishAsync(aggregateId, sourceBranchInfo, userId, isApproved, ct)
            };

            // Load the fresh aggregate to collect its nested map ids
            var freshAggregate = await _mapRepository.LoadAsync(aggregateId, publishBranchId, long.MaxValue, ct)
                ?? throw new NotFoundException($"Map {aggregateId} not found with branch {publishBranchId}");

            // Upsert ProductLinkEdge rows from NestedMapIds
            var childMapIds = freshAggregate.Nodes
                .Where(n => n.NestedMapId.HasValue)
                .Select(n => n.NestedMapId)
                .OfType<Guid>()
                .Distinct()
                .ToArray();

            // Nested map ids are de-duplicated and nulls removed. For example, nodes nesting A, A,
            // none and B give [A, B]. The array can be empty and is still passed on. The same
            // array is reused later for tree materialization.
            await _productLinkEdgeService.UpsertEdges(aggregateId, publishBranchId, childMapIds, ct);

            // Commit changes after edges are written
            await CommitChangesAsync(
                aggregateId,
                publishBranchId,
                eventsToEnqueue,
                publishedVersionNumber,
                ct);

            // Freeze properties from map-level working table -> map-level
            // frozen table + real column update in map event history.
            // Freezing applies to direct publishes only.
            try
            {
                // Freezing runs only on the Variant 1 path, where the source draft id equals the
                // publish branch id. Template snapshotting runs for every Variant.
                if (sourceBranchInfo.Variant == 1L)
                {
                    await _mapPropertyFreezeService.FreezeAsync(aggregateId, sourceDraftBranchId, userId, ct);
                }
                await _propertyMaterializerService.SnapshotPropertyTemplatesAsync(
                    aggregateId,
                    sourceBranchInfo.MapLevel,
                    publishedVersionNumber,
                    publishBranchId,
                    ct);
            }
            catch (Exception ex)
            {
                // Errors after the commit are swallowed so the already committed publish still
                // returns its result; letting them reach the outer catch would call rollback after
                // commit.
                _logger.LogError(ex, "Failed to freeze/snapshot properties after publish for map {MapId}, branch {BranchId}. " +
                    "Background worker will recover.", aggregateId, publishBranchId);
            }

            // The approved-PR branch already holds a fully materialized private tree,
            // so it must not be re-walked.
            if (!isApproved)
            {
                try
                {
                    // The tree is built from the publish branch, using the child map ids collected
                    // before the commit.
                    await _treeMaterializerService.MaterializePublishedMapAsync(
                        aggregateId,
                        publishBranchId,
                        childMapIds,
                        ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to materialize product tree after publish for map {MapId}, branch {BranchId}. " +
                        "Background worker will recover.", aggregateId, publishBranchId);
                }
            }

            // Snapshot properties to product (always - this is latest state for product/AI)
            try
            {
                // This runs regardless of isApproved and Variant, and its failures are also only
                // logged.
                await _propertyMaterializerService.SnapshotToProductAsync(
                    aggregateId,
                    publishedVersionNumber,
                    publishBranchId,
                    ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to snapshot properties to product after publish for map {MapId}, branch {BranchId}. " +
                    "Background worker will recover.", aggregateId, publishBranchId);
            }

            // The timestamp is read again here, so it can differ slightly from the one stored with
            // the published version.
            return new PublishResultDto
            {
                MapId = aggregateId,
                TargetBranchId = publishBranchId,
                Timestamp = _dateTimeProvider.UtcNow,
                NewPublishedVersionNumber = publishedVersionNumber
            };
        }
        catch (Exception ex)
        {
            // This catches everything thrown in the outer try: conflict, compaction, not-found,
            // consolidation and commit failures. The three inner try blocks never let their errors
            // reach here. The bare throw keeps the original stack trace.
            _logger.LogError(ex, "Error during draft publication for map {AggregateId}, branch {BranchId}. Rolling back transaction.", aggregateId, sourceDraftBranchId);
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }
    #endregion

    #region Private Methods
    
    /// <summary>
    /// Handles direct publication for a published branch by recording a new version.
    /// </summary>
    private async Task<(Guid publishBranchId, int publishedVersionNumber, List<DomainEvent> eventsToEnqueue)> HandleDirectPublishAsync(Guid aggregateId, Guid sourceDraftBranchId, Guid userId, bool isApproved, CancellationToken ct)
    {
        // The published branch keeps its own id, so the version is recorded against the draft
        // branch itself with streamVersion 0.
        _logger.LogInformation("Recording new published version for map {AggregateId}", aggregateId);
        var newPublishedVersion = await _publishedVersionRepository.RecordPublishedVersionAsync(
            aggregateId,
            streamVersion: 0, // Not used for published branch
            timestamp: _dateTimeProvider.UtcNow,
            userId: userId,
            branchId: sourceDraftBranchId,
            isApproved: isApproved,
            ct: ct);

        // The empty event list means the projection message for this path carries no events.
        return (sourceDraftBranchId, newPublishedVersion.PublishedVersionNumber, new List<DomainEvent>());
    }

    /// <summary>
    /// Handles variant publication by creating new publish branch and consolidating events.
    /// </summary>
    private async Task<(Guid publishBranchId, int publishedVersionNumber, List<DomainEvent> eventsToEnqueue)> HandleVariantPublishAsync(
        Guid aggregateId, BranchInfo sourceBranchInfo, Guid userId, bool isApproved, CancellationToken ct)
    {
        _logger.LogInformation("Processing variant {Variant} for map {AggregateId}", sourceBranchInfo.Variant, aggregateId);
        // A non-1 Variant needs a parent branch to locate published ancestors; a root branch on
        // this path throws before anything is recorded.
        if (sourceBranchInfo.ParentBranchId is null)
        {
            _logger.LogError("Failed to find parent branch for {SourceBranchId}", sourceBranchInfo.Id);
            throw new InvalidOperationException($"Parent branch of source branch {sourceBranchInfo.Id} not found.");
        }

        // The id is generated up front because it is needed both for the branch info and as the
        // target stream of the copied events.
        var targetPublishBranchId = Guid.NewGuid();
        var parentBranch = await _branchStore.GetBranchInfoAsync(sourceBranchInfo.ParentBranchId.Value, ct);
        
        _logger.LogDebug("Retrieved parent branch information for {ParentBranchId}: Path={Path}", 
            sourceBranchInfo.ParentBranchId, parentBranch.Path);

        // The branch info must be saved before consolidation, because consolidation reads its
        // ParentBranchId and ForkedAtVersion.
        var (publishBranchInfo, publishedVersionNumber, isNewMap) = await CreatePublishBranchInfoAsync(
            aggregateId, targetPublishBranchId, parentBranch, sourceBranchInfo, userId, isApproved, ct);

        // The returned events are the appended copies on the new branch, and they become the
        // projection queue.
        var consolidatedContentEvents = await ConsolidateBranchEventsAsync(
            aggregateId, sourceBranchInfo, parentBranch, publishBranchInfo, isNewMap, userId, ct);

        // The publish branch id is the freshly generated one, not the source draft's id.
        return (targetPublishBranchId, publishedVersionNumber, consolidatedContentEvents);
    }

    /// <summary>
    /// Creates publish branch information and saves it.
    /// </summary>
    private async Task<(BranchInfo publishBranchInfo, int publishedVersionNumber, bool isNewMap)> CreatePublishBranchInfoAsync(
        Guid aggregateId, Guid targetPublishBranchId, BranchInfo parentBranch, 
        BranchInfo sourceBranchInfo, Guid userId, bool isApproved, CancellationToken ct)
    {
        // The Path is handled as a dot-separated string whose segments become Guid text once
        // underscores are turned into hyphens. The last segment is dropped. For example, path
        // a.b.c gives filterParts [a, b], and a single-segment path gives an empty list.
        var parentBranchPath = parentBranch.Path.ToString().Replace('_', '-');
        var parts = parentBranchPath.Split('.');
        var filterParts = parts.Take(parts.Length - 1).ToList();

        // An empty ancestor list is treated as a new map. The branch is created through
        // CreateNewDraftBranchInfo and isNewMap is true, so no BranchForked event is prepended
        // later.
        if (!filterParts.Any())
        {
            _logger.LogInformation("Creating publish branch for new map {AggregateId}", aggregateId);

            var newPublishBranch = _branchInfoFactory.CreateNewDraftBranchInfo(targetPublishBranchId, aggregateId);

            var publishedVersion = await _publishedVersionRepository.RecordPublishedVersionAsync(
                aggregateId,
                streamVersion: 0, // Not used for branch-based approach
                timestamp: DateTimeOffset.UtcNow,
                userId: userId,
                branchId: sourceBranchInfo.Id,
                isApproved: isApproved,
                ct: ct);

            // The branch info and its published version are saved in a single call.
            await _branchStore.SaveBranchInfoAsync(newPublishBranch, publishedVersion, ct);
            _logger.LogInformation("Created new publish branch {BranchId} with version {Version} for new map {AggregateId}",
                targetPublishBranchId, publishedVersion.PublishedVersionNumber, aggregateId);

            return (newPublishBranch, publishedVersion.PublishedVersionNumber, true);
        }

        Guid previousBranchId = default;
        var publishedPathParts = new List<string>();

        // Segments are checked in path order, so previousBranchId ends up as the last published
        // one while publishedPathParts keeps every published segment. For example, [a, b, c] with
        // a and c published gives previous c and parts [a, c].
        foreach (var part in filterParts)
        {
            var branchId = Guid.Parse(part.Replace('_', '-'));
            bool isPublished = await _branchStore.IsBranchPublishedAsync(branchId, ct);

            if (isPublished)
            {
                previousBranchId = branchId;
                publishedPathParts.Add(part);
            }
        }

        // If no ancestor is published, the first path segment alone is used as both fork point and
        // path.
        if (previousBranchId == default)
        {
            previousBranchId = Guid.Parse(filterParts.First().Replace('_', '-'));
            publishedPathParts = [filterParts.First()];
            _logger.LogWarning("No published ancestor found in path for map {AggregateId}, falling back to root {RootBranch}", aggregateId, previousBranchId);
        }

        _logger.LogDebug("Creating publish branch for {BranchId} with published ancestor {PreviousBranch}", targetPublishBranchId, previousBranchId);
        // The ancestor's current stream version becomes the fork version of the new publish
        // branch.
        long streamVersion = await _eventStore.GetStreamVersionAsync(aggregateId, previousBranchId, ct);
        var publishBranchInfo = _branchInfoFactory.CreatePublishBranchInfo(targetPublishBranchId, aggregateId, publishedPathParts, previousBranchId, streamVersion);
        
        // The published version is recorded against the source draft id, not the new publish
        // branch id.
        var newPublished = await _publishedVersionRepository.RecordPublishedVersionAsync(
            aggregateId,
            streamVersion: 0, // Not used for branch-based approach
            timestamp: DateTimeOffset.UtcNow,
            userId: userId,
            branchId: sourceBranchInfo.Id,
            isApproved: isApproved,
            ct: ct);

        await _branchStore.SaveBranchInfoAsync(publishBranchInfo, newPublished, ct);
        _logger.LogInformation("Created new publish branch {BranchId} with version {Version}", targetPublishBranchId, newPublished.PublishedVersionNumber);
        
        return (publishBranchInfo, newPublished.PublishedVersionNumber, false);
    }

    /// <summary>
    /// Consolidates events from all draft branches in the chain.
    /// </summary>
    private async Task<List<DomainEvent>> ConsolidateBranchEventsAsync(
        Guid aggregateId, BranchInfo sourceBranchInfo, BranchInfo parentBranch, 
        BranchInfo publishBranchInfo, bool isNewMap, Guid userId, CancellationToken ct)
    {
        var consolidatedContentEvents = new List<DomainEvent>();

        // For an existing map, a BranchForked event pointing at the published ancestor and its
        // fork version heads the copied stream.
        if (!isNewMap)
        {
            var initialBranchForkedEvent = new BranchForked(
                aggregateId,
                publishBranchInfo.Id,
                publishBranchInfo.ParentBranchId!.Value, // Use new branch's parent branch ID
                publishBranchInfo.ForkedAtVersion, // Use the new branch's fork version
                userId);
            consolidatedContentEvents.Add(initialBranchForkedEvent);
        }

        // The chain walks upward from the source draft. It stops at a root branch or when the
        // parent is published, which is excluded. For example, source D with draft parent C, whose
        // parent B is published, gives [D, C], reversed to [C, D].
        var draftChain = new List<Guid>();
        var currentDraftBranchId = sourceBranchInfo.Id;
        while (true)
        {
            // The source is always added first, so the chain is never empty.
            draftChain.Add(currentDraftBranchId);
            var currentBranch = await _branchStore.GetBranchInfoAsync(currentDraftBranchId, ct);
            if (currentBranch.ParentBranchId is null)
                break;

            var isPublishedForkPoint = await _branchStore.IsBranchPublishedAsync(currentBranch.ParentBranchId.Value, ct);
            if (isPublishedForkPoint)
                break;

            currentDraftBranchId = currentBranch.ParentBranchId.Value;
        }
        // Reversing puts the oldest draft first, so its events precede those of its descendants in
        // the copied stream.
        draftChain.Reverse();

        foreach (var branchId in draftChain)
        {
            // Sweep this draft branch's Hot Layer into cold storage so the events
            // loaded below include all of its contents before it's consolidated.
            var branchCompaction = await _compactionService.CompactAsync(
                aggregateId, branchId, ct, force: true);
            // Any failing branch aborts consolidation before the append, so no copies are written.
            if (!branchCompaction.Success)
            {
                throw new CompactionFailedException(aggregateId, branchId, branchCompaction.Error);
            }

            if (branchCompaction.EventsCompacted > 0)
            {
                _logger.LogInformation(
                    "Force-compacted {Count} events from Hot Layer before publish: Branch={BranchId}",
                    branchCompaction.EventsCompacted, branchId);
            }

            _logger.LogDebug("Loading events from draft branch {BranchId}", branchId);
            // Each draft's events are appended in chain order after the optional BranchForked
            // event.
            var branchEvents = await LoadBranchEventsAsync(aggregateId, branchId, ct);
            consolidatedContentEvents.AddRange(branchEvents);
        }

        _logger.LogInformation("Preparing {EventCount} events from {BranchCount} draft branches for new branch {BranchId}",
            consolidatedContentEvents.Count, draftChain.Count, publishBranchInfo.Id);

        // The record copies keep every field except BranchId and EventId, so each copy belongs to
        // the new branch and has a distinct id.
        var eventsToCopy = consolidatedContentEvents
            .Select(ev => ev with
            {
                BranchId = publishBranchInfo.Id,
                EventId = Guid.NewGuid()
            })
            .ToList();

        // expectedVersion 0 requires the target stream to be empty, which matches a freshly
        // generated branch id; the extra Guid.NewGuid is passed as a new id for this append.
        var sequentialCopies = await _eventStore.AppendEventsAsync(
            aggregateId,
            publishBranchInfo.Id,
            eventsToCopy,
            Guid.NewGuid(),
            expectedVersion: 0,
            ct: ct);

        // Callers receive the events returned by the store, not the prepared copies.
        return sequentialCopies.ToList();
    }

    /// <summary>
    /// Loads events from a specific branch for consolidation.
    /// </summary>
    private async Task<List<DomainEvent>> LoadBranchEventsAsync(Guid aggregateId, Guid branchId, CancellationToken ct)
    {
        // The range 0 to long.MaxValue reads the whole stream of the branch.
        var allBranchEvents = await _eventStore.LoadSpecificStreamEventsAsync(aggregateId, branchId, 0, long.MaxValue, ct);
        // Events are ordered by Version, and each branch's own BranchForked markers are dropped so
        // only content events are consolidated; the publish branch gets a single fork event of its
        // own instead.
        return allBranchEvents
            .OrderBy(ev => ev.Version)
            .Where(ev => ev is not BranchForked)
            .ToList();
    }

    /// <summary>
    /// Adds the projection message and commits the changes and the transaction.
    /// </summary>
    private async Task CommitChangesAsync(Guid aggregateId, Guid publishBranchId, List<DomainEvent> eventsToEnqueue, int publishedVersionNumber, CancellationToken ct)
    {
        _logger.LogDebug("Adding projection message for map {AggregateId}", aggregateId);
        // The projection message is queued in the same unit of work, so it is committed or rolled
        // back together with the publish changes.
        await _unitOfWork.AddProjectionMessage(aggregateId, publishBranchId, eventsToEnqueue);

        // Pending changes are saved first, then the surrounding transaction is committed; only
        // after both succeed is success logged.
        await _unitOfWork.CommitAsync(ct);
        await _unitOfWork.CommitTransactionAsync(ct);

        _logger.LogInformation("Draft publication successful. New version: {NewPublishedVersion}, Branch: {BranchId}",
            publishedVersionNumber, publishBranchId);
    }

    #endregion
}
