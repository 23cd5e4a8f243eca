/*
 * Forks a branch of a process map within one unit-of-work transaction. It locks and loads the
 * source branch, can first compact hot-layer events into the event store, picks the fork version,
 * decides the variant number and parent, saves the new BranchInfo, appends a BranchForked event,
 * reconciles analytic links, then queues a projection message and commits. The private helpers run
 * in that fixed order and share the unit of work and database context. An exception from any step
 * is caught once in ForkAsync, which rolls the transaction back and rethrows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Application.Exceptions.Branch;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Branchs;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;
using System.Transactions;

namespace WelveLia.Services.ProcessModeling.Branch;

/// <summary>
/// Service for branch management in BPMN map event sourcing system
/// </summary>
public class BranchService : IBranchService
{
    private IBranchMetadataStore _branchStore;
    private IEventStore _eventStore;
    private ILogger<BranchService> _logger;
    private IPublishedVersionRepository _publishedVersionRepository;
    private IUnitOfWork _unitOfWork;
    private IBranchInfoFactory _branchInfoFactory;
    /// <summary>
    /// Used in this class only to read the map's approval process when a variant is created.
    /// </summary>
    private PSDatabaseContext _dbContext;
    private readonly IAnalyticLinkReconciler _analyticLinkReconciler;
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Optional. When it is null, ForkAsync skips compaction and forks from whatever the event
    /// store already holds.
    /// </summary>
    private readonly ICompactionService? _compactionService;

    public BranchService(
        IBranchMetadataStore branchStore,
        IEventStore eventStore,
        ILogger<BranchService> logger,
        IPublishedVersionRepository publishedVersionRepository,
        IUnitOfWork unitOfWork,
        IDateTimeProvider dateTimeProvider,
        IBranchInfoFactory branchInfoFactory,
        PSDatabaseContext dbContext,
        IAnalyticLinkReconciler analyticLinkReconciler,
        IStringLocalizer<SharedResource> localizer,
        ICompactionService? compactionService = null)
    {
        _branchStore = branchStore;
        _eventStore = eventStore;
        _logger = logger;
        _publishedVersionRepository = publishedVersionRepository;
        _unitOfWork = unitOfWork;
        _branchInfoFactory = branchInfoFactory;
        _dbContext = dbContext;
        _analyticLinkReconciler = analyticLinkReconciler;
        _localizer = localizer;
        _compactionService = compactionService;
    }

    /// <summary>
    /// Returns the new branch's saved BranchInfo. An atVersion of 0 forks at the current tip, and a
    /// default newBranchId is replaced by a fresh GUID. isAgeementEnabled must be true to fork a
    /// branch that no published version came from.
    /// </summary>
    public async Task<BranchInfo> ForkAsync(
        Guid aggregateId,
        Guid fromBranchId,
        long atVersion,
        string newBranchName,
        Guid newBranchId = default,
        bool isAgeementEnabled = false,
        Guid userId = default,
        CancellationToken ct = default)
    {
        try
        {
            if (newBranchId == default)
            {
                newBranchId = Guid.NewGuid();
            }

            await _unitOfWork.BeginTransactionAsync(ct);
            _logger.LogDebug("Starting transaction for ForkAsync. AggregateId: {AggregateId}, NewBranchId: {NewBranchId}", aggregateId, newBranchId);

            // The lock is taken inside the transaction opened just above and before the source
            // branch is read or compacted.
            await _unitOfWork.LockBranchAsync(fromBranchId, ct);

            var sourceBranch = await ValidateAndGetSourceBranchAsync(fromBranchId, ct);

            // Compact Hot Layer events before fork to ensure Cold Layer is complete
            if (_compactionService != null)
            {
                var compactionResult = await _compactionService.CompactAsync(
                    aggregateId,
                    fromBranchId,
                    ct: ct
                );
                if (!compactionResult.Success)
                {
                    // Abort fork rather than fork from an incomplete EventStore.
                    _logger.LogError(
                        "Compaction failed before fork: AggregateId={AggregateId}, BranchId={BranchId}, Error={Error}. Aborting fork to avoid forking from an incomplete state.",
                        aggregateId,
                        fromBranchId,
                        compactionResult.Error);
                    // Throwing here sends control to the catch block, which rolls back the
                    // transaction before any branch data is written.
                    throw new InvalidOperationException(_localizer["Branch.Fork.TemporaryConflict"].ToString());
                }
                else if (compactionResult.EventsCompacted > 0)
                {
                    _logger.LogInformation(
                        "Compacted {EventCount} events from Hot Layer before fork: AggregateId={AggregateId}, BranchId={BranchId}",
                        compactionResult.EventsCompacted,
                        aggregateId,
                        fromBranchId
                    );
                }
            }

            // The tip is read after compaction, so it includes events that were just moved out of
            // the hot layer.
            var persistedTip = await _eventStore.GetLastVersionAsync(aggregateId, fromBranchId, ct);
            var forkAtVersion = persistedTip;
            // Example with a tip of 10: atVersion 0 forks at 10, atVersion 7 forks at 7, and
            // atVersion 15 falls back to 10 with only a debug log.
            if (atVersion != 0 && atVersion <= persistedTip)
            {
                forkAtVersion = atVersion;
            }
            else if (atVersion > persistedTip)
            {
                // Versions beyond the EventStore tip cannot be forked from.
                _logger.LogDebug(
                    "Requested fork version {Requested} exceeds compacted EventStore tip {Persisted} for Branch {FromBranchId} (Hot Layer events were compacted). Forking at {Persisted}.",
                    atVersion, persistedTip, fromBranchId, persistedTip);
            }

            // Returns variant 1 with a null parent for a published source, otherwise the next
            // variant number with the source as parent.
            var (branchVersion, parentBranchId) = await DetermineBranchVariantAsync(aggregateId, fromBranchId, isAgeementEnabled, ct);

            var draftBranchInfo = await CreateAndSaveBranchInfoAsync(newBranchId, aggregateId, sourceBranch, forkAtVersion, branchVersion, parentBranchId, ct);

            var eventsToEnqueue = await CreateAndSaveForkEventAsync(aggregateId, newBranchId, fromBranchId, forkAtVersion, userId, ct);

            // Must run before CommitAsync on the same context so both updates
            // share a single transaction.
            await _analyticLinkReconciler.ReconcileAsync(aggregateId, fromBranchId, newBranchId, forkAtVersion, ct);

            await CommitChangesAsync(aggregateId, newBranchId, eventsToEnqueue, ct);

            return draftBranchInfo;
        }
        catch (Exception ex)
        {
            // The rollback runs before the rethrow, and "throw;" keeps the original exception and
            // stack trace for the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            _logger.LogError(ex, "Transaction rolled back for ForkAsync for Map {AggregateId}, new branch {NewBranchId}", aggregateId, newBranchId);
            throw;
        }
    }

    private async Task<BranchInfo> ValidateAndGetSourceBranchAsync(Guid fromBranchId, CancellationToken ct)
    {
        var sourceBranch = await _branchStore.GetBranchInfoAsync(fromBranchId, ct);
        if (sourceBranch == null)
        {
            _logger.LogError("Source branch {BranchId} not found", fromBranchId);
            throw new InvalidOperationException($"Source branch {fromBranchId} not found");
        }
        return sourceBranch;
    }

    /// <summary>
    /// A source branch that any published version came from gives variant 1 and no parent.
    /// Otherwise the fork is a variant of the source: agreement must be enabled, the map's approval
    /// process, if one exists, must be InEditing, and the variant is one more than the highest
    /// variant among the source's descendants.
    /// </summary>
    private async Task<(long var, Guid? parentBranchId)> DetermineBranchVariantAsync(Guid aggregateId, Guid fromBranchId, bool isAgreementEnabled, CancellationToken ct)
    {
        var versions = await _publishedVersionRepository.GetPublishedVersionsAsync(aggregateId, ct);
        // A branch counts as published when some published version of this map lists it as its
        // SourceBranchId.
        bool forkingFromPublished = versions.Any(x => x.SourceBranchId == fromBranchId);

        if (!forkingFromPublished)
        {
            if (!isAgreementEnabled)
            {
                _logger.LogError("Agreement required for creating variant of unpublished version");
                throw new AgreementRequiredException();
            }

            // Only the first approval process found for the map is checked. A map with no approval
            // process passes this check.
            var approvalProcess = await _dbContext.ApprovalProcesses
                .AsNoTracking()
                .FirstOrDefaultAsync(ap => ap.MapId == aggregateId, ct);
            if (approvalProcess != null && approvalProcess.CurrentState != ApprovalState.InEditing)
            {
                _logger.LogError(
                    "Variant creation not allowed. ApprovalProcess for Map {MapId} is not in InEditing state. Current state: {CurrentState}",
                    aggregateId, approvalProcess.CurrentState.ToString());
                throw new VariantCreationNotAllowedException();
            }

            var existingVariants = await _branchStore.GetDescendantBranchesAsync(fromBranchId, ct);
            // Materializes the sequence once so that Any and MaxBy do not enumerate it twice.
            var branchVariants = existingVariants as BranchInfo[] ?? existingVariants.ToArray();
            // Example: descendants with variants 1, 3 and 2 give 3, so the new variant is 4. With
            // no descendants the default of 1 gives 2.
            var maxVariant = branchVariants.Any() ? branchVariants.MaxBy(v => v.Variant).Variant : 1;
            return (maxVariant + 1, fromBranchId);
        }
        return (1, null);
    }

    private async Task<BranchInfo> CreateAndSaveBranchInfoAsync(
    Guid newBranchId, Guid aggregateId, BranchInfo sourceBranch, long atVersion, long branchVersion, Guid? parentBranchId, CancellationToken ct)
    {
        // The source branch's path is always the parent path, so the new path nests under the
        // source even when parentBranchId is null because the source is published.
        var draftBranchInfo = _branchInfoFactory.CreateForkBranchInfo(
            newBranchId, aggregateId, parentBranchId, sourceBranch.Path, atVersion, branchVersion);

        await _branchStore.SaveBranchInfoAsync(draftBranchInfo, null!, ct);

        _logger.LogInformation("Created BranchInfo for new branch {NewBranchId}, forked from {ParentBranchId} at parent version {ForkVersion} for Map {AggregateId}",
            newBranchId, sourceBranch.Id, atVersion, aggregateId);
        return draftBranchInfo;
    }

    /// <summary>
    /// The BranchForked event goes into the new branch's stream, not the source's. The events the
    /// store returns are what get queued for projection.
    /// </summary>
    private async Task<DomainEvent[]> CreateAndSaveForkEventAsync(Guid aggregateId, Guid newBranchId, Guid fromBranchId, long atVersion, Guid userId, CancellationToken ct)
    {
        var forkEvent = new BranchForked(aggregateId, newBranchId, fromBranchId, atVersion, userId);
        var createedEvent = await _eventStore.AppendEventsAsync(
            aggregateId, newBranchId, new[] { forkEvent }, Guid.NewGuid(), 0, ct);
        _logger.LogInformation("Appended BranchForked event to EventStore for new branch {NewBranchId} (Map: {AggregateId}). Event Version: {EventVersion}",
            newBranchId, aggregateId, createedEvent.Last().Version);

        var eventsToEnqueue = createedEvent.ToArray();
        return eventsToEnqueue;
    }

    /// <summary>
    /// The projection message is added before CommitAsync so it is saved with the other pending
    /// changes. The transaction is committed only after that save succeeds.
    /// </summary>
    private async Task CommitChangesAsync(Guid aggregateId, Guid newBranchId, DomainEvent[] eventsToEnqueue, CancellationToken ct)
    {
        await _unitOfWork.AddProjectionMessage(aggregateId, newBranchId, eventsToEnqueue);
        await _unitOfWork.CommitAsync(ct);
        _logger.LogDebug("UnitOfWork.SaveChangesAsync successful for ForkAsync", Array.Empty<object>());

        await _unitOfWork.CommitTransactionAsync(ct);

        _logger.LogInformation("Transaction committed for ForkAsync. New branch ID: {NewBranchId}.", newBranchId);
    }
}
