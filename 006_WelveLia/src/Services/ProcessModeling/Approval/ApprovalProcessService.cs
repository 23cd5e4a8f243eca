/*
 * Runs the approval life cycle of a process map: it starts an approval run from a template,
 * records votes stage by stage, edits a stage's approvers, moves the process between states, and
 * reverts or reconciles the state when drafts change. Starts, votes, approver edits, manual
 * transitions and deadline checks each open a database transaction. Inside it they change the
 * tracked ApprovalProcess through an ApprovalProcessStateMachine built from the current state and
 * record history through the history service, then save and commit. Notifications, job cleanup and
 * draft creation run after the commit, through HandlePostStateChangeAsync and the publication
 * service. Timed work goes to Hangfire: CheckVotesAndUpdateStageAsync runs at a stage's end time,
 * MoveToNextStateAsync runs at a scheduled publication time, and both are later cancelled by
 * method name.
 */
using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Hangfire;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using HistoryActionTypes = WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Handlers.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories.Specifications.Approval;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Approval.Validations;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models.Approvals;
using ApprovalType = WelveLia.Models.Enums.Approvals.ApprovalType;


namespace WelveLia.Services.ProcessModeling.Approval;
using Map = WelveLia.Domain.ProcessModeling.Entities.Map.Map;

/// <summary>
/// Implements both the approval process and approval start interfaces in one class. Hangfire jobs
/// are scheduled as calls to MoveToNextStateAsync and CheckVotesAndUpdateStageAsync on this type,
/// and Hangfire only invokes public methods.
/// </summary>
public class ApprovalProcessService : IApprovalProcessService, IApprovalStartService
{
    /// <summary>
    /// These are the states a draft discard may revert. For New and Published,
    /// both revert methods do nothing.
    /// </summary>
    private static readonly ApprovalState[] RevertableToPublishedStates =
    [
        ApprovalState.InEditing,
        ApprovalState.Approval,
        ApprovalState.Overdue,
        ApprovalState.Approved,
        ApprovalState.ScheduledPublication,
        ApprovalState.Paused,
    ];

    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<ApprovalProcessService> _logger;
    private readonly IMapper _mapper;
    private readonly IValidator<StartApprovalRequestDto> _startApprovalRequestValidator;
    private readonly IValidator<ApprovalTemplateDto> _templateValidator;
    /// <summary>
    /// Called before each state machine transition in this class, with the publish-immediately flag
    /// and, on the manual path, the requested publish time.
    /// </summary>
    private readonly IStateTransitionValidator _stateTransitionValidator;
    private readonly IDateTimeProvider _timeProvider;
    /// <summary>
    /// The context whose change tracker collects every entity edit made here; nothing reaches the
    /// database until one of the SaveChangesAsync calls below.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly IUserQueryService _userQueryService;
    /// <summary>
    /// Provides the latest draft branch when a start request names none, tells whether a branch is
    /// already published, and lists a map's draft branches.
    /// </summary>
    private readonly IBranchMetadataStore _branchMetadataStore;
    /// <summary>
    /// Only the latest published version number is read from it, and that number decides whether a
    /// return to editing forks a new draft.
    /// </summary>
    private readonly IPublishedVersionRepository _publishedVersionRepository;
    private readonly ITreeMaterializerService _treeMaterializerService;
    private readonly ITreeChangeNotificationService _treeChangeNotificationService;
    private readonly IApprovalHistoryService _historyService;
    private readonly IApprovalNotificationService _notificationService;
    private readonly IApprovalStageService _stageService;
    /// <summary>
    /// Handles deleting scheduled jobs, publishing the map version on approval and creating a draft
    /// on return to editing.
    /// </summary>
    private readonly IApprovalPublicationService _publicationService;

    public ApprovalProcessService(
        PSDatabaseContext dbContext,
        ILogger<ApprovalProcessService> logger,
        IMapper mapper,
        IDateTimeProvider timeProvider,
        IStringLocalizer<SharedResource> localizer,
        IValidator<StartApprovalRequestDto> startApprovalRequestValidator,
        IStateTransitionValidator stateTransitionValidator,
        IUserQueryService userQueryService,
        IBranchMetadataStore branchMetadataStore,
        IPublishedVersionRepository publishedVersionRepository,
        ITreeMaterializerService treeMaterializerService,
        ITreeChangeNotificationService treeChangeNotificationService,
        IApprovalHistoryService historyService,
        IApprovalNotificationService notificationService,
        IApprovalStageService stageService,
        IApprovalPublicationService publicationService,
        IValidator<ApprovalTemplateDto> templateValidator)
    {
        _dbContext = dbContext;
        _logger = logger;
        _mapper = mapper;
        _timeProvider = timeProvider;
        _localizer = localizer;
        _startApprovalRequestValidator = startApprovalRequestValidator;
        _stateTransitionValidator = stateTransitionValidator;
        _userQueryService = userQueryService;
        _branchMetadataStore = branchMetadataStore;
        _publishedVersionRepository = publishedVersionRepository;
        _treeMaterializerService = treeMaterializerService;
        _treeChangeNotificationService = treeChangeNotificationService;
        _historyService = historyService;
        _notificationService = notificationService;
        _stageService = stageService;
        _publicationService = publicationService;
        _templateValidator = templateValidator;
    }

    /// <summary>
    /// Starts an approval run on a map, creating the map's ApprovalProcess on first use, then opens
    /// the first stage once the start is committed.
    /// </summary>
    public async Task StartApprovalAsync(
        StartApprovalRequestDto request, UserDto user, CancellationToken cancellationToken)
    {
        var userId = user.Id;
        // Request validation and the template load both happen before the transaction opens, so a
        // bad request or a missing template throws before anything is started.
        await _startApprovalRequestValidator.ValidateAndThrowAsync(request, cancellationToken);
        // May be null, because a map gets its ApprovalProcess lazily; in that case the process is
        // created below inside the transaction.
        var process = await TryGetApprovalProcessAsync(request.ProcessId, cancellationToken);
        var templateEntity = await GetApprovalTemplateAsync(request.ApprovalTemplateId, cancellationToken);
        var isNewProcess = false;

        // An unedited request copies the template's stages through the mapper. An edited template
        // replaces those stages entirely, and only that path is checked again against the template
        // rules.
        var effectiveStages = request.EditedTemplate is null
            ? _mapper.Map<List<ApprovalStageDto>>(templateEntity.Stages)
            : EditedTemplateMapper.BuildStages(request.EditedTemplate);

        if (request.EditedTemplate is not null)
        {
            await ValidateEditedStagesAsync(templateEntity, effectiveStages, cancellationToken);
        }

        // Covers the lazy process creation, the stage and approver runs and the start history
        // entry, so a failure in any of them leaves no partial approval run behind.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            if (process is null)
            {
                // The same identifier that found no process is used here to load the map that will
                // own the new process.
                var map = await TryGetMapAsync(request.ProcessId, cancellationToken);
                if (map is null)
                {
                    _logger.LogWarning("Map not found for ProcessId: {ProcessId}", request.ProcessId);
                    throw new NotFoundException(_localizer["ProcessNotFound"]);
                }

                // Created in InEditing so that the transition check below validates InEditing to
                // Approval for a first start.
                process = new ApprovalProcess
                {
                    Id = Guid.NewGuid(),
                    MapId = map.Id,
                    Map = map,
                    CurrentState = ApprovalState.InEditing,
                    CreatedBy = userId,
                    CreatedOn = _timeProvider.UtcNow,
                    LastModifiedBy = userId,
                    LastModifiedOn = _timeProvider.UtcNow,
                    Histories = [],
                };
                // The map is marked updated as well, so its side of the link is saved together
                // with the new process.
                map.ApprovalProcess = process;
                _dbContext.Maps.Update(map);

                await _dbContext.ApprovalProcesses.AddAsync(process, cancellationToken);
                // Remembered so that the new process is not passed to Update below, since it is
                // already tracked as Added.
                isNewProcess = true;

                _logger.LogInformation(
                    "Lazy-created ApprovalProcess {ApprovalProcessId} for Map {MapId} with status InEditing",
                    process.Id, map.Id);
            }

            // Captured before UpdateProcessState overwrites CurrentState with Approval; the
            // validator, the state machine and the post-commit step all need the previous state.
            var oldState = process.CurrentState;
            var newState = ApprovalState.Approval;

            // Validated against the captured old state; for example, a process that is already in
            // Approval is checked as an Approval to Approval transition.
            _stateTransitionValidator.ValidateTransition(oldState, newState, templateEntity.PublishImmediately);

            // An explicit branch in the request wins; otherwise the map's latest draft branch is
            // used, and it may be null.
            process.ApprovalBranchId = request.BranchId
                                       ?? await _branchMetadataStore.GetLatestDraftBranchIdAsync(
                                           request.ProcessId, cancellationToken);

            // Having no branch at all is accepted; only a branch that is already published is
            // refused, with a conflict.
            if (process.ApprovalBranchId.HasValue)
            {
                var isPublished = await _branchMetadataStore.IsBranchPublishedAsync(
                    process.ApprovalBranchId.Value, cancellationToken);
                if (isPublished)
                {
                    _logger.LogWarning(
                        "Cannot start approval for published branch {BranchId}.",
                        process.ApprovalBranchId);
                    throw new ConflictException(
                        "Cannot start approval for an already published branch.");
                }
            }

            // Sets CurrentState to Approval, copies the template flags and clears the old stage
            // runs; FillStageRuns then rebuilds the runs from the effective stages.
            UpdateProcessState(process, request, templateEntity);
            EditedTemplateMapper.FillStageRuns(process, effectiveStages);

            var historyPayload = new HistoryActionTypes.ApprovalStartedPayload(
                templateEntity.ApprovalName,
                request.EditedTemplate is not null);
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.ApprovalStarted, historyPayload,
                userId, request.Comment, cancellationToken);

            // Built on the old state rather than on process.CurrentState, which already reads
            // Approval at this point; its callback writes the state it reaches back onto the
            // process.
            var stateMachine = new ApprovalProcessStateMachine(
                oldState, templateEntity.PublishImmediately, state => process.CurrentState = state);
            await stateMachine.FireAsync(DetermineTrigger(newState));

            // Only an existing, already tracked process is marked Modified here; a newly created
            // one is already tracked as Added.
            if (!isNewProcess)
            {
                _dbContext.ApprovalProcesses.Update(process);
            }

            // The stage runs and approver runs built by FillStageRuns are added to the context
            // explicitly.
            await _dbContext.ApprovalStageRuns.AddRangeAsync(process.StageRuns, cancellationToken);
            await _dbContext.ApprovalApproverRuns.AddRangeAsync(
                process.StageRuns.SelectMany(sr => sr.Approvers), cancellationToken);

            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Runs after the commit, so the post-commit step cannot undo the saved start.
            await HandlePostStateChangeAsync(
                process, newState, oldState, userId, templateEntity.PublishImmediately, cancellationToken);

            // Opens the first stage, with a null previous stage, after the start is committed;
            // this step also schedules the stage deadline check.
            await StartNextStage(process, null, userId, cancellationToken);
        }
        catch
        {
            // Any exception, including validation and conflict errors thrown inside the try,
            // discards the pending transaction work before it is rethrown.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Gets the <see cref="ApprovalProcessRunDto"/> for the process with the specified identifier.
    /// </summary>
    /// <param name="processId">The identifier of the process.</param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> to observe while waiting for the task to complete.
    /// </param>
    /// <returns>
    /// A <see cref="Task{ApprovalProcessRunDto}"/> representing the asynchronous operation.
    /// The task result contains the <see cref="ApprovalProcessRunDto"/>, or <c>null</c> if no process was found.
    /// </returns>
    public async Task<ApprovalProcessRunDto?> GetRunApprovalProcessAsync(Guid processId,
        CancellationToken cancellationToken)
    {
        var process = await _dbContext.ApprovalProcesses
            .GetBySpecAsync(new ApprovalProcessRunSpec(processId), cancellationToken);
        if (process is null)
        {
            return null;
        }

        // Called with the current UTC time before the entity is mapped; the returned stage run
        // itself is discarded.
        process.GetCurrentStageRun(_timeProvider.UtcNow);
        var result = _mapper.Map<ApprovalProcess, ApprovalProcessRunDto>(process);

        return result;
    }

    /// <summary>
    /// Records a voting result for the current stage of the approval process and updates the process state accordingly.
    /// </summary>
    /// <param name="processId">Unique identifier of the approval process.</param>
    /// <param name="isApproved">Flag indicating whether the approval is approved or rejected.</param>
    /// <param name="approverId">Unique identifier of the user (approver) who is making the decision.</param>
    /// <param name="comment">Optional comment accompanying the decision.</param>
    /// <param name="cToken">Cancellation token for aborting the operation.</param>
    /// <exception cref="NotFoundException">Thrown when the process or associated stage does not exist.</exception>
    /// <exception cref="ValidationException">Thrown when the provided data does not comply with business rules (e.g., when a repeat vote is not allowed).</exception>
    public async Task RecordVoteAsync(Guid processId, Guid approverId, bool isApproved,
        string comment, CancellationToken cToken)
    {
        // One transaction covers the vote, its history entry and any state change the vote causes.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cToken);
        try
        {
            // Throws NotFound both when the process is missing and when it is not in Approval, so
            // votes outside an active approval are refused.
            var process = await LoadAndValidateProcessForVoteAsync(processId, cToken);

            // The active stage is chosen by the current UTC time; if there is no active stage, the
            // vote is refused.
            var currentStage = process.GetCurrentStageRun(_timeProvider.UtcNow)
                               ?? throw new NotFoundException(_localizer["NoActiveStage"]);

            var earlyTransitionToRevision = false;
            // A vote that arrives after the stage deadline is not counted. The process moves to
            // Overdue with the localized time-over comment, and the flag tells the notification
            // step that an early transition happened.
            if (currentStage.IsApprovalTimeExpired(_timeProvider.UtcNow))
            {
                await MoveToNextStateAsync(process, ApprovalState.Overdue, approverId,
                    _localizer["TimeOver"], cToken);
                earlyTransitionToRevision = true;
            }
            else
            {
                earlyTransitionToRevision =
                    await ProcessVoteAsync(process, currentStage, approverId, isApproved, comment, cToken);
            }

            // The notifications below are sent only after this commit succeeds.
            await _dbContext.SaveChangesAsync(cToken);
            await transaction.CommitAsync(cToken);

            await SendPostVoteNotificationsAsync(process, currentStage, processId, approverId, isApproved,
                earlyTransitionToRevision, cToken);
        }
        catch
        {
            await transaction.RollbackAsync(cToken);
            throw;
        }
    }

    private async Task<ApprovalProcess> LoadAndValidateProcessForVoteAsync(Guid processId, CancellationToken cToken)
    {
        // Loads the process with the details spec, which supplies the stage runs and approvers the
        // vote needs.
        var spec = new ApprovalProcessWithDitailsSpec(processId);
        var process = await _dbContext.ApprovalProcesses.GetBySpecAsync(spec, cToken)
                      ?? throw new NotFoundException(_localizer["ProcessNotFound"]);

        if (process.CurrentState != ApprovalState.Approval)
        {
            throw new NotFoundException(_localizer["CannotVoteNotInApproval"]);
        }

        return process;
    }

    /// <summary>
    /// Applies one vote to one approver run. It returns true only when the vote itself sent the
    /// process to Overdue, which the caller reports as an early transition.
    /// </summary>
    private async Task<bool> ProcessVoteAsync(ApprovalProcess process, ApprovalStageRun currentStage,
        Guid approverId, bool isApproved, string comment, CancellationToken cToken)
    {
        // A user may vote either as the approver or as a deputy of any approver, so several runs
        // in the stage can match one user.
        var approversQ = currentStage.Approvers.Where(a =>
            a.ApproverId == approverId || a.Deputies.Contains(approverId));

        // When vote changes are not allowed, runs with HasApproved true are dropped.
        // GetValueOrDefault turns null into false, so both unvoted runs and runs that voted false
        // stay in the query.
        if (!currentStage.AllowVoteChange)
        {
            approversQ = approversQ.Where(x => !x.HasApproved.GetValueOrDefault());
        }

        // Only the matching run with the lowest Order receives the vote. Example: user U is the
        // approver at order 1 and has approved, and is a deputy at order 3 with no vote; without
        // vote change the order 1 run is filtered out and the vote lands on the order 3 run.
        var approvers = approversQ.OrderBy(x => x.Order).Take(1).ToList();

        if (approvers is null || approvers.Count == 0)
        {
            throw new NotFoundException(_localizer["ApproverNotFound"]);
        }

        // True when the chosen run already holds a decision. Without vote change, a remaining
        // false decision then throws CannotChangeVote; with vote change, the vote is recorded as
        // VoteChanged.
        var allApproversVoted = approvers.All(apr => apr.HasApproved.HasValue);
        if (!currentStage.AllowVoteChange && allApproversVoted)
        {
            throw new NotFoundException(_localizer["CannotChangeVote"]);
        }

        var shouldTransitionOnRefusal = false;
        foreach (var approver in approvers)
        {
            // A rejection in a SequentialPositiveOnly stage marks an immediate move to Overdue;
            // the assignments after this block still store the decision and its time.
            if (currentStage.ApprovalType == ApprovalType.SequentialPositiveOnly && !isApproved)
            {
                approver.HasApproved = false;
                approver.DecisionOn = _timeProvider.UtcNow;
                shouldTransitionOnRefusal = true;
            }

            approver.HasApproved = isApproved;
            approver.DecisionOn = _timeProvider.UtcNow;
        }

        // Returns before any vote history entry is written; MoveToNextStateAsync records the
        // Overdue transition in its own history entry.
        if (shouldTransitionOnRefusal)
        {
            await MoveToNextStateAsync(process, ApprovalState.Overdue, approverId,
                comment, cToken);
            return true;
        }

        // The history type depends on whether the run held a decision before this vote.
        var voteActionType = allApproversVoted
            ? ApprovalHistoryActionType.VoteChanged
            : ApprovalHistoryActionType.VoteReceived;
        var votePayload = new HistoryActionTypes.VoteReceivedPayload(
            isApproved
                ? HistoryActionTypes.Enums.HistoryDecisionType.Approved
                : HistoryActionTypes.Enums.HistoryDecisionType.Rejected);
        await _historyService.AddHistoryAsync(
            process, voteActionType, votePayload, approverId, comment, cToken);

        // A sequential stage is evaluated only after the stage service reports that the last
        // approver in the sequence has voted; the same check gates Parallel stages below.
        if (currentStage.IsSequential())
        {
            if (currentStage.SuccessPrinciple == ApprovalSuccessPrinciple.AllApprove
                && currentStage.ApprovalType == ApprovalType.SequentialPositiveOnly
                && !isApproved)
            {
                await MoveToNextStateAsync(process, ApprovalState.Overdue, approverId, string.Empty,
                    cToken);
                return true;
            }

            // If this was not the last approver, nothing more happens here;
            // SendPostVoteNotificationsAsync then notifies the approvers of the stage that is
            // still running.
            if (_stageService.IsLastApproverInSequential(currentStage))
            {
                await CheckStageCompletionAsync(process, currentStage, approverId, cToken);
            }
        }
        else if (currentStage.ApprovalType == ApprovalType.Parallel
                 && _stageService.IsLastApproverInSequential(currentStage))
        {
            await CheckStageCompletionAsync(process, currentStage, approverId, cToken);
        }

        return false;
    }

    /// <summary>
    /// Runs after the vote is committed. It sends the vote-given notification, then the
    /// state-change follow-up, then, for a sequential stage that is still in progress, a notice to
    /// the approvers of the current stage.
    /// </summary>
    private async Task SendPostVoteNotificationsAsync(
        ApprovalProcess process, ApprovalStageRun currentStage,
        Guid processId, Guid approverId, bool isApproved,
        bool earlyTransitionToRevision, CancellationToken cToken)
    {
        await _notificationService.SendVoteGivenNotificationAsync(
            processId, process, approverId, isApproved, cToken);

        // The tuple's first element is passed to HandlePostStateChangeAsync as the new state and
        // its second element as the old state.
        var (postVoteOld, postVoteNew, postVotePerformer) = DeterminePostVoteStateChange(
            process, approverId, earlyTransitionToRevision);

        await HandlePostStateChangeAsync(process, postVoteOld, postVoteNew, postVotePerformer,
            process.PublishImmediately, cToken);

        // Skipped after an early move to Overdue and once the last sequential approver has voted,
        // because stage completion has already taken over.
        if (!earlyTransitionToRevision && currentStage.IsSequential()
                                       && !_stageService.IsLastApproverInSequential(currentStage))
        {
            await _notificationService.NotifyApproversForCurrentStageAsync(
                process, currentStage, approverId, cToken);
        }
    }

    /// <summary>
    /// Turns the state the vote left behind into a follow-up triple: Old holds the state that was
    /// reached, New holds Approval, the state before the vote. Example: a final approval on a
    /// publish-immediately run leaves the process Published and gives (Published, Approval,
    /// Guid.Empty). A vote that changes no state gives (null, null, approverId).
    /// </summary>
    internal static (ApprovalState? Old, ApprovalState? New, Guid Performer) DeterminePostVoteStateChange(
        ApprovalProcess process, Guid approverId, bool earlyTransitionToRevision)
    {
        // Early transitions credit the voter. The other cases use Guid.Empty, matching
        // CheckStageCompletionAsync, which performs those transitions with Guid.Empty.
        if (earlyTransitionToRevision)
        {
            return (ApprovalState.Overdue, ApprovalState.Approval, approverId);
        }

        if (process.CurrentState == ApprovalState.Overdue)
        {
            return (ApprovalState.Overdue, ApprovalState.Approval, Guid.Empty);
        }

        if (process.CurrentState == ApprovalState.Approved)
        {
            return (ApprovalState.Approved, ApprovalState.Approval, Guid.Empty);
        }

        if (process.CurrentState == ApprovalState.Published)
        {
            return (ApprovalState.Published, ApprovalState.Approval, Guid.Empty);
        }

        return (null, null, approverId);
    }

    /// <summary>
    /// Performs a transition of the approval process to the specified <paramref name="request.NewState"/>.
    /// </summary>
    /// <param name="request">contain processId, new state, user id and comment.</param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> to observe while waiting for the operation to complete.
    /// </param>
    /// <returns>
    /// Возвращает задачу, вопроизводящую асинхронную операцию.
    /// </returns>
    /// <exception cref="NotFoundException">Thrown if the process is not found.</exception>
    /// <exception cref="InvalidOperationException">Thrown if the state transition is invalid.</exception>
    public async Task MoveToNextStateAsync(StateTransitionRequest request, CancellationToken cancellationToken = default)
    {
        // Handle reset to initial state (via map, because Map owns the ApprovalId foreign key)
        if (request.NewState == ApprovalState.New)
        {
            // A reset goes through ResetApprovalProcessAsync and returns before any transaction,
            // state validation, history entry or notification.
            await ResetApprovalProcessAsync(request.ProcessId, request.UserId, cancellationToken);
            return;
        }

        // Covers process creation or the transition, version marking and history; the post-commit
        // steps below run outside it.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // request.ProcessId is used as the map id, and the map is loaded together with its
            // approval process.
            var map = await TryGetMapAsync(request.ProcessId, cancellationToken)
                      ?? throw new NotFoundException(_localizer["ProcessNotFound"].ToString());

            // A map without a process can only enter InEditing;
            // CreateNewApprovalProcessForMapAsync throws for any other requested state.
            if (map.ApprovalProcess is null)
            {
                var newProcess = await CreateNewApprovalProcessForMapAsync(
                    map, request.NewState, request.UserId, request.Comment, request.ParentBranchId,
                    cancellationToken);

                await _dbContext.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                // Reported as state New with no old state and no initiator, and with
                // publish-immediately set to false.
                await HandlePostStateChangeAsync(
                    newProcess,
                    ApprovalState.New,
                    null,
                    null,
                    false,
                    cancellationToken);

                // Runs after the commit; CreateDraftIfNeededForNewMapProcessAsync decides whether
                // to fork a draft.
                await CreateDraftIfNeededForNewMapProcessAsync(
                    map.Id, request.UserId, request.ParentBranchId, cancellationToken);
            }
            else
            {
                // The old state and the publish flag are captured before the transition, because
                // the InEditing and Published side effects reset PublishImmediately.
                var mapOldState = map.ApprovalProcess.CurrentState;
                var mapPublishImmediately = map.ApprovalProcess.PublishImmediately;

                await ProcessStateTransitionAsync(map.ApprovalProcess, request.NewState, request.UserId,
                    request.Comment, request.PublishDateTime, request.ParentBranchId, cancellationToken);

                // Sets PublishedAt on the newest published version when the manual transition ends
                // in Published; the next SaveChangesAsync saves it together with the state.
                if (map.ApprovalProcess.CurrentState == ApprovalState.Published)
                    await MarkLatestVersionAsPublishedAsync(map.Id, cancellationToken);

                await _dbContext.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                await HandlePostStateChangeAsync(map.ApprovalProcess, request.NewState, mapOldState,
                    request.UserId, mapPublishImmediately, cancellationToken);

                // Entering InEditing may fork a new draft; whether it does is decided from the
                // captured old state.
                if (request.NewState == ApprovalState.InEditing)
                {
                    await CreateDraftOnInEditingEntryAsync(
                        mapOldState, map.ApprovalProcess, request.UserId, request.ParentBranchId, cancellationToken);
                }
            }
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so each caller decides whether a missing map is an error
    /// or is silently ignored.
    /// </summary>
    private async Task<Map?> TryGetMapAsync(Guid mapId, CancellationToken cancellationToken)
    {
        var spec = new MapWithApprovalSpec(mapId);
        var map = await _dbContext.Maps.GetBySpecAsync(spec, cancellationToken);
        return map;
    }

    /// <summary>
    /// Builds a process in InEditing, links it to the map, writes a status-change history entry and
    /// tracks both entities; the caller saves them.
    /// </summary>
    private async Task<ApprovalProcess> CreateNewApprovalProcessForMapAsync(
        Map map,
        ApprovalState newState,
        Guid userId,
        string? comment,
        Guid? parentBranchId,
        CancellationToken cancellationToken)
    {
        // Any other requested state is refused before anything is tracked, because a brand-new
        // process can only start in InEditing.
        if (newState != ApprovalState.InEditing)
        {
            _logger.LogWarning("Invalid state transition for new process: {NewState}", newState);
            throw new InvalidOperationException(_localizer["InvalidStateTransition"]);
        }

        var newApprovalProcess = new ApprovalProcess
        {
            Id = Guid.NewGuid(),
            MapId = map.Id,
            Map = map,
            CurrentState = ApprovalState.InEditing,
            CreatedBy = userId,
            CreatedOn = _timeProvider.UtcNow,
            Histories = [],
        };

        map.ApprovalProcess = newApprovalProcess;

        await _historyService.AddStatusChangeHistoryAsync(
            newApprovalProcess, ApprovalState.InEditing, userId, comment, cancellationToken);

        _dbContext.Maps.Update(map);
        await _dbContext.ApprovalProcesses.AddAsync(newApprovalProcess, cancellationToken);

        _logger.LogInformation(
            "Created ApprovalProcess {ApprovalProcessId} for Map {MapId} with status InEditing",
            newApprovalProcess.Id, map.Id);

        return newApprovalProcess;
    }

    /// <summary>
    /// Called after a map gets its first process. It forks a draft only when the map has a
    /// published version (number above 0) and either has no draft yet or a parent branch is given.
    /// Example: with two drafts and no parent branch it only logs; with a parent branch id it forks
    /// even though drafts exist.
    /// </summary>
    private async Task CreateDraftIfNeededForNewMapProcessAsync(
        Guid mapId,
        Guid userId,
        Guid? parentBranchId,
        CancellationToken cancellationToken)
    {
        var existingDrafts = await _branchMetadataStore.GetAllDraftBranchesAsync(mapId, cancellationToken);

        if (!existingDrafts.Any() || parentBranchId.HasValue)
        {
            var latestPublishedVersion =
                await _publishedVersionRepository.GetLatestPublishedVersionNumberAsync(mapId, cancellationToken);
            if (latestPublishedVersion > 0)
            {
                await _publicationService.CreateNewDraftOnReturnToEditingAsync(
                    mapId, userId, parentBranchId, cancellationToken);
            }
        }
        else
        {
            _logger.LogInformation(
                "Map {MapId} already has {DraftCount} active draft(s). Skipping fork, only ApprovalProcess created.",
                mapId, existingDrafts.Count());
        }
    }

    /// <summary>
    /// Applies a manual transition to an existing process. It validates the transition together
    /// with the requested publish time, fires the trigger, records history and side effects without
    /// stamping a publish time, and marks the process modified.
    /// </summary>
    private async Task ProcessStateTransitionAsync(
        ApprovalProcess process,
        ApprovalState newState,
        Guid userId,
        string? comment,
        DateTime? publishDateTime,
        Guid? parentBranchId,
        CancellationToken cancellationToken)
    {
        var oldState = process.CurrentState;

        _stateTransitionValidator.ValidateTransition(oldState, newState, process.PublishImmediately, publishDateTime);
        // The callback stamps LastModifiedOn and LastModifiedBy on every state the machine enters.
        var stateMachine = new ApprovalProcessStateMachine(oldState, process.PublishImmediately,
            (state) =>
            {
                process.CurrentState = state;
                process.LastModifiedOn = _timeProvider.UtcNow;
                process.LastModifiedBy = userId;
            });

        var trigger = DetermineTrigger(newState);
        await stateMachine.FireAsync(trigger);

        // process.CurrentState is read after the trigger fires, so the history and side effects
        // use the state the machine actually reached.
        await HandleTransitionSideEffectsAsync(oldState, process.CurrentState, process, userId, null,
            comment, publishDateTime, parentBranchId, false, cancellationToken);

        _dbContext.ApprovalProcesses.Update(process);
    }

    /// <summary>
    /// Changes the list of approvers for the current approval stage.
    /// Records a history entry for each approver being deleted, added or having deputies changed.
    /// </summary>
    /// <param name="processId">The unique identifier of the approval process.</param>
    /// <param name="editor">The user making the changes.</param>
    /// <param name="approvals">The new list of approvers to set.</param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="NotFoundException">Thrown when process or active stage is not found.</exception>
    /// <exception cref="AccessValidationException">
    /// Thrown when the user lacks permission to modify approvers or change is disallowed.
    /// </exception>
    public async Task ModifyApproverAsync(Guid processId, UserDto editor,
        IEnumerable<ApproverDto> approvals, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // 1) Load process and current stage run
            var process = await GetApprovalProcessAsync(processId, cancellationToken);
            var editorId = editor.Id;
            // Approver changes apply only to the stage that is active at the current UTC time.
            var currentStageRun = process.GetCurrentStageRun(_timeProvider.UtcNow);
            if (currentStageRun is null)
            {
                throw new NotFoundException(_localizer["NoActiveStage"]);
            }

            var isSequential = currentStageRun.IsSequential();

            // Runs that already hold a decision are kept as they are; only the unvoted runs are
            // replaced in steps 5 and 6.
            var originalApprovers = currentStageRun.Approvers
                .Where(a => a.HasApproved.HasValue)
                .OrderBy(x => x.Order)
                .ToList();
            var originalNonVotedApprovers = currentStageRun.Approvers
                .Where(a => !a.HasApproved.HasValue)
                .OrderBy(x => x.Order)
                .ToList();

            // Sorted by Order so that the detector and the sequential first-position rule in
            // BuildModifyNotifications compare positions in the same order.
            var sortedNewApprovals = approvals.OrderBy(a => a.Order).ToList();

            // 2) Ban logic: check if changes to approvers/deputies are allowed
            var changes = ApproverChangeDetector.Detect(
                originalApprovers, originalNonVotedApprovers, sortedNewApprovals, currentStageRun.Id, isSequential);

            // Approver changes are refused if either the process flag, copied from the template at
            // start, or the stage run flag bans them; deputy changes are checked against their own
            // pair of flags.
            if (changes.HasApproverChanges)
            {
                if (process.BanChangeApprovers || currentStageRun.BanChangeApprovers)
                {
                    throw new AccessValidationException();
                }
            }
            if (changes.HasDeputyChanges)
            {
                if (process.BanChangeApproverDeputies || currentStageRun.BanChangeApproverDeputies)
                {
                    throw new AccessValidationException();
                }
            }

            // 3) Preload short users of all affected approvers and deputies
            var usersCache = new Dictionary<Guid, ShortUserDto>();
            // Users whose Id does not parse as a Guid stay out of the cache, and the history step
            // below skips approvers that are missing from it.
            if (changes.AllAffectedUserIds.Any())
            {
                var shortUsers = await _userQueryService.GetShortUsersByIdsAsync(changes.AllAffectedUserIds, cancellationToken);
                foreach (var u in shortUsers)
                {
                    if (Guid.TryParse(u.Id, out var guid))
                    {
                        usersCache[guid] = u;
                    }
                }
            }

            // 4) Create one history record per approver for ApproversUpdated change
            var approversChanges = new List<HistoryActionTypes.ApproverHistoryChange>();
            // Deputy lists keep only users found in the cache; a null id list stays null instead
            // of becoming an empty list.
            foreach (var (id, change, addedDeputyIds, removedDeputyIds) in changes.HistoryActions)
            {
                if (!usersCache.TryGetValue(id, out var u))
                {
                    continue;
                }

                HistoryActionTypes.ApproverHistoryChange? entry = change switch
                {
                    HistoryActionTypes.ApproverChangeType.Added =>
                        new(u, HistoryActionTypes.ApproverChangeType.Added,
                            addedDeputies: addedDeputyIds is not null
                                ? [.. addedDeputyIds.Select(s => usersCache.GetValueOrDefault(s)).Where(u => u is not null)]
                                : null),
                    HistoryActionTypes.ApproverChangeType.Removed =>
                        new(u, HistoryActionTypes.ApproverChangeType.Removed),
                    HistoryActionTypes.ApproverChangeType.Updated =>
                        new(u, HistoryActionTypes.ApproverChangeType.Updated,
                            addedDeputies: addedDeputyIds is not null
                                ? [.. addedDeputyIds.Select(s => usersCache.GetValueOrDefault(s)).Where(u => u is not null)]
                                : null,
                            removedDeputies: removedDeputyIds is not null
                                ? [.. removedDeputyIds.Select(s => usersCache.GetValueOrDefault(s)).Where(u => u is not null)]
                                : null),
                    _ => null
                };

                if (entry != null)
                {
                    approversChanges.Add(entry);
                }
            }

            // All per-approver changes go into one ApproversUpdated history entry, which is
            // written only when at least one change passed the cache lookup.
            if (approversChanges.Any())
            {
                var payload = new HistoryActionTypes.ApproversUpdatedPayload(approversChanges);
                await _historyService.AddHistoryAsync(process,
                    ApprovalHistoryActionType.ApproversUpdated, payload, editorId, null, cancellationToken);
            }

            // 5) Remove all previous non-voted approver runs
            _dbContext.ApprovalApproverRuns.RemoveRange(originalNonVotedApprovers);

            // 6) Add the new non-voted approver runs from detector result
            await _dbContext.ApprovalApproverRuns.AddRangeAsync(changes.NewNonVotedRuns, cancellationToken);

            // 7) Check if stage should be completed after the modification
            if (changes.ResultApprovers.All(x => x.HasApproved.HasValue))
            {
                // When every approver in the resulting list holds a decision, for example after
                // removing the only approver who had not voted, the stage is evaluated as if the
                // last vote had just arrived.
                await CheckStageCompletionAsync(process, currentStageRun, editorId, cancellationToken);
            }

            // 8) Save modifications in DB
            await _dbContext.SaveChangesAsync(cancellationToken);
            // Notifications are built and sent only after this commit, so a failed save sends
            // none.
            await transaction.CommitAsync(cancellationToken);

            var notificationsToSend = BuildModifyNotifications(
                changes, approversChanges, isSequential, sortedNewApprovals);

            foreach (var (notificationType, ids) in notificationsToSend)
            {
                await _notificationService.SendNotificationAsync(
                    notificationType, ids, process, editorId);
            }
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Turns the detected changes into (type, recipient ids) pairs. Added approvers get a vote
    /// notice in a parallel stage, and in a sequential stage only when their Order equals the first
    /// Order of the new list. Added deputies get that notice only in the sequential first-position
    /// case. Removed deputies and removed approvers get a removal notice, and added approvers get
    /// an addition notice.
    /// </summary>
    private static List<(ApprovalNotificationType Type, IEnumerable<Guid> Ids)> BuildModifyNotifications(
        ApproverChangeDetector.DetectedChanges changes,
        List<HistoryActionTypes.ApproverHistoryChange> approversChanges,
        bool isSequential,
        List<ApproverDto> sortedNewApprovals)
    {
        var notifications = new List<(ApprovalNotificationType Type, IEnumerable<Guid> Ids)>();

        foreach (var added in changes.Added)
        {
            var isFirstInSequential = isSequential &&
                                      added.Order == sortedNewApprovals.First().Order;
            if (isFirstInSequential || !isSequential)
            {
                notifications.Add((ApprovalNotificationType.VOTE_WAITING, added.GetWaitingVote()));
            }
        }

        foreach (var dep in changes.UpdatedDeputies)
        {
            var isFirstInSeq = isSequential && dep.Approver.Order == sortedNewApprovals.First().Order;
            if (dep.AddedDeputies.Any() && isFirstInSeq)
            {
                notifications.Add((ApprovalNotificationType.VOTE_WAITING, dep.AddedDeputies));
            }

            if (dep.RemovedDeputies.Any())
            {
                notifications.Add((ApprovalNotificationType.REMOVED_APPROVER, dep.RemovedDeputies));
            }
        }

        // These ids come from the history entries, so they cover only approvers that passed the
        // user cache; ids that do not parse as a Guid are skipped.
        var deletedApproverIds = approversChanges
            .Where(x => x.ChangeType == HistoryActionTypes.ApproverChangeType.Removed && x.Approver != null)
            .Select(x => Guid.TryParse(x.Approver!.Id, out var guid) ? guid : (Guid?)null)
            .Where(guid => guid.HasValue)
            .Select(guid => guid!.Value);
        notifications.Add((ApprovalNotificationType.REMOVED_APPROVER, deletedApproverIds));

        var addedApproverIds = approversChanges
            .Where(x => x.ChangeType == HistoryActionTypes.ApproverChangeType.Added && x.Approver != null)
            .Select(x => Guid.TryParse(x.Approver!.Id, out var guid) ? guid : (Guid?)null)
            .Where(guid => guid.HasValue)
            .Select(guid => guid!.Value);
        notifications.Add((ApprovalNotificationType.ADDED_APPROVER, addedApproverIds));

        // Pairs with no recipients are dropped. The id sequences are deferred LINQ queries, so
        // they are evaluated here and again when the notifications are sent.
        return [.. notifications.Where(n => n.Ids != null && n.Ids.Any())];
    }

    /// <summary>
    /// Transition used by voting, stage completion and deadline checks; the caller owns the
    /// transaction and the save. Unlike the manual path, it stamps the publish time, can chain
    /// Approved straight into publication, and publishes the map version when approval completes.
    /// </summary>
    private async Task MoveToNextStateAsync(
        ApprovalProcess process,
        ApprovalState newState,
        Guid userId,
        string? comment,
        CancellationToken cToken)
    {
        var oldState = process.CurrentState;
        var publishImmediately = process.PublishImmediately;

        _stateTransitionValidator.ValidateTransition(oldState, newState, process.PublishImmediately);
        // Captured before the side effects run, because reaching Published clears ApprovalBranchId
        // while the branch is still needed for publication below.
        var branchIdToPublish = process.ApprovalBranchId;

        ShortUserDto? user = null;
        // Guid.Empty stands for a transition with no user behind it, so no user is loaded; a
        // loaded user is passed on to the history entries.
        if (userId != Guid.Empty)
        {
            user = await _userQueryService.GetShortUserByIdAsync(userId.ToString(), cToken);
        }

        var stateMachine = new ApprovalProcessStateMachine(oldState, process.PublishImmediately,
            (state) =>
            {
                process.CurrentState = state;
                process.LastModifiedOn = _timeProvider.UtcNow;
                process.LastModifiedBy = userId;
            });

        var trigger = DetermineTrigger(newState);
        await stateMachine.FireAsync(trigger);

        var intermediateState = process.CurrentState;
        await HandleTransitionSideEffectsAsync(oldState, intermediateState, process, userId, user,
            comment, null, null, true, cToken);

        // For a publish-immediately run, a second Publish trigger fires from the intermediate
        // state, with its own history entry and side effects, so one call can record two
        // transitions.
        if (newState == ApprovalState.Approved && publishImmediately)
        {
            await stateMachine.FireAsync(ApprovalTrigger.Publish);
            await HandleTransitionSideEffectsAsync(intermediateState, process.CurrentState, process, userId, user,
                comment, null, null, true, cToken);
        }

        // Copies the machine's final state onto the process after both possible fires.
        process.CurrentState = stateMachine.State;
        _dbContext.ApprovalProcesses.Update(process);

        // Publish the map version and mark the published version when an approved or published state is reached
        if (process.CurrentState == ApprovalState.Approved || process.CurrentState == ApprovalState.Published)
        {
            // A publication failure is logged and rethrown, so the caller's catch rolls back the
            // state change together with it.
            try
            {
                await _publicationService.PublishMapVersionOnApprovalAsync(process.MapId, branchIdToPublish, userId,
                    cToken);
                // The branch link is cleared only after a successful publication, so
                // IsApprovalBranchAsync no longer matches that branch afterwards.
                process.ApprovalBranchId = null;
                _dbContext.ApprovalProcesses.Update(process);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to publish map version for MapId {MapId} on approval completion",
                    process.MapId);
                throw;
            }

            if (process.CurrentState == ApprovalState.Published)
            {
                await MarkLatestVersionAsPublishedAsync(process.MapId, cToken);
            }
        }
    }

    /// <summary>
    /// Puts an existing process back to New, clearing its publish time, stage runs and edited flag,
    /// and saves at once. A missing map or process is ignored, and this path writes no history and
    /// sends no notification.
    /// </summary>
    private async Task ResetApprovalProcessAsync(Guid processId, Guid userId, CancellationToken cancellationToken)
    {
        var map = await TryGetMapAsync(processId, cancellationToken);
        if (map?.ApprovalProcess != null)
        {
            map.ApprovalProcess.CurrentState = ApprovalState.New;
            map.ApprovalProcess.LastModifiedOn = _timeProvider.UtcNow;
            map.ApprovalProcess.LastModifiedBy = userId;
            map.ApprovalProcess.PublishDateTime = null;
            map.ApprovalProcess.StageRuns.Clear();
            map.ApprovalProcess.IsTemplateEdited = false;

            _dbContext.ApprovalProcesses.Update(map.ApprovalProcess);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Used when a draft is discarded: a process in one of the listed states is set to Published
    /// directly, without the validator or the state machine. It clears the branch, publish time and
    /// stage runs, saves, syncs the tree status and notifies listeners; no history entry is
    /// written.
    /// </summary>
    public async Task RevertToPublishedOnDraftDiscardAsync(Guid mapId, Guid userId,
        CancellationToken cancellationToken = default)
    {
        var map = await TryGetMapAsync(mapId, cancellationToken);
        if (map?.ApprovalProcess == null)
        {
            return;
        }

        if (!RevertableToPublishedStates.Contains(map.ApprovalProcess.CurrentState))
        {
            return;
        }

        var oldState = map.ApprovalProcess.CurrentState;
        map.ApprovalProcess.CurrentState = ApprovalState.Published;
        map.ApprovalProcess.LastModifiedOn = _timeProvider.UtcNow;
        map.ApprovalProcess.LastModifiedBy = userId;
        map.ApprovalProcess.ApprovalBranchId = null;
        map.ApprovalProcess.PublishDateTime = null;
        map.ApprovalProcess.StageRuns.Clear();
        map.ApprovalProcess.IsTemplateEdited = false;

        _dbContext.ApprovalProcesses.Update(map.ApprovalProcess);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Approval state for map {MapId} reverted from {OldState} to Published after draft discard.",
            mapId, oldState);

        await _treeMaterializerService.SyncApprovalStatusAsync(
            mapId, ApprovalState.Published, null, cancellationToken);
        await _treeChangeNotificationService.NotifyStatusChangedAsync(
            mapId, ApprovalState.Published, cancellationToken);
    }

    /// <summary>
    /// Same steps and same list of states as the Published revert, but the target state is
    /// InEditing; its log message describes it as the path taken when other drafts remain.
    /// </summary>
    public async Task RevertToInEditingOnDraftDiscardAsync(Guid mapId, Guid userId,
        CancellationToken cancellationToken = default)
    {
        var map = await TryGetMapAsync(mapId, cancellationToken);
        if (map?.ApprovalProcess == null)
        {
            return;
        }

        if (!RevertableToPublishedStates.Contains(map.ApprovalProcess.CurrentState))
        {
            return;
        }

        var oldState = map.ApprovalProcess.CurrentState;
        map.ApprovalProcess.CurrentState = ApprovalState.InEditing;
        map.ApprovalProcess.LastModifiedOn = _timeProvider.UtcNow;
        map.ApprovalProcess.LastModifiedBy = userId;
        map.ApprovalProcess.ApprovalBranchId = null;
        map.ApprovalProcess.PublishDateTime = null;
        map.ApprovalProcess.StageRuns.Clear();
        map.ApprovalProcess.IsTemplateEdited = false;

        _dbContext.ApprovalProcesses.Update(map.ApprovalProcess);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Approval state for map {MapId} reverted from {OldState} to InEditing after approval branch discard (remaining drafts exist).",
            mapId, oldState);

        await _treeMaterializerService.SyncApprovalStatusAsync(
            mapId, ApprovalState.InEditing, null, cancellationToken);
        await _treeChangeNotificationService.NotifyStatusChangedAsync(
            mapId, ApprovalState.InEditing, cancellationToken);
    }

    /// <summary>
    /// Checks whether the specified branch is the current approval branch of the map.
    /// </summary>
    /// <param name="mapId">Map identifier</param>
    /// <param name="branchId">The identifier of the branch to check.</param>
    /// <param name="cancellationToken"></param>
    /// <returns> <c>true</c> if the branch matches the approval branch; otherwise, <c>false</c>.</returns>
    public async Task<bool> IsApprovalBranchAsync(Guid mapId, Guid branchId, CancellationToken cancellationToken = default)
    {
        // Returns false when the map, its process or its approval branch is missing.
        var map = await TryGetMapAsync(mapId, cancellationToken);
        var approvalBranchId = map?.ApprovalProcess?.ApprovalBranchId;
        var isApprovalBranch = approvalBranchId.HasValue && approvalBranchId.Value == branchId;

        return isApprovalBranch;
    }

    /// <inheritdoc />
    public async Task ReconcileStateOnDraftCreatedAsync(Guid mapId, Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Returns the process to InEditing when a draft is created. A missing process, InEditing,
        // Approval, Approved and ScheduledPublication are left untouched; any other state, such as
        // Published, Overdue, Paused or New, is reset and saved.
        var map = await TryGetMapAsync(mapId, cancellationToken);
        if (map?.ApprovalProcess is null)
        {
            return;
        }

        if (map.ApprovalProcess.CurrentState == ApprovalState.InEditing)
        {
            return;
        }

        var skipReconcile = map.ApprovalProcess.CurrentState is
            ApprovalState.Approval
            or ApprovalState.Approved
            or ApprovalState.ScheduledPublication;

        if (skipReconcile)
        {
            return;
        }

        var oldState = map.ApprovalProcess.CurrentState;

        map.ApprovalProcess.CurrentState = ApprovalState.InEditing;
        map.ApprovalProcess.LastModifiedOn = _timeProvider.UtcNow;
        map.ApprovalProcess.LastModifiedBy = userId;
        map.ApprovalProcess.ApprovalBranchId = null;
        map.ApprovalProcess.PublishDateTime = null;
        map.ApprovalProcess.StageRuns.Clear();
        map.ApprovalProcess.IsTemplateEdited = false;

        _dbContext.ApprovalProcesses.Update(map.ApprovalProcess);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Approval state for map {MapId} reconciled from {OldState} to InEditing on draft creation.",
            mapId, oldState);

        // Runs after the save, with publish-immediately passed as false.
        await HandlePostStateChangeAsync(
            map.ApprovalProcess, ApprovalState.InEditing, oldState, userId, false, cancellationToken);
    }

    /// <summary>
    /// Writes the history entry for a transition, then applies effects for the new state to the
    /// tracked process; nothing is saved here. recordPublishTime decides whether reaching Published
    /// stamps the current UTC time (internal path) or leaves PublishDateTime null (manual path).
    /// </summary>
    internal async Task HandleTransitionSideEffectsAsync(
        ApprovalState oldState,
        ApprovalState newState,
        ApprovalProcess process,
        Guid userId,
        ShortUserDto? preloadedUser,
        string? comment,
        DateTime? publishDateTime,
        Guid? parentBranchId,
        bool recordPublishTime,
        CancellationToken cancellationToken)
    {
        await RecordTransitionHistoryAsync(oldState, newState, process, userId, preloadedUser, comment,
            publishDateTime, cancellationToken);

        switch (newState)
        {
            // Published and InEditing both end the current run: the stage runs, edited flag,
            // publish-immediately flag and approval branch are all reset.
            case ApprovalState.Published:
                process.StageRuns.Clear();
                process.IsTemplateEdited = false;
                process.PublishImmediately = false;
                process.PublishDateTime = recordPublishTime ? _timeProvider.UtcNow : null;
                process.ApprovalBranchId = null;
                _dbContext.ApprovalProcesses.Update(process);
                break;
            case ApprovalState.InEditing:
                process.StageRuns.Clear();
                process.IsTemplateEdited = false;
                process.PublishImmediately = false;
                process.PublishDateTime = null;
                process.ApprovalBranchId = null;
                _dbContext.ApprovalProcesses.Update(process);
                break;
            // Without a publish time nothing is scheduled. With one, a Hangfire job calls the
            // public MoveToNextStateAsync with Published at that moment;
            // HandlePostStateChangeAsync deletes such jobs by method name once Approved or
            // Published is reached.
            case ApprovalState.ScheduledPublication:
                if (publishDateTime.HasValue)
                {
                    process.PublishDateTime = publishDateTime.Value;
                    var scheduledRequest = new StateTransitionRequest(
                        process.ProcessId, ApprovalState.Published, userId, comment);
                    BackgroundJob.Schedule(
                        () => MoveToNextStateAsync(scheduledRequest, CancellationToken.None),
                        publishDateTime.Value);
                }

                break;
        }
    }

    /// <summary>
    /// Picks one history action per transition, testing the conditions in order. Example: Approval
    /// to InEditing writes ApprovalCancelled, while Published to InEditing falls through to a plain
    /// status change, as does Approved to ScheduledPublication without a date.
    /// </summary>
    internal async Task RecordTransitionHistoryAsync(
        ApprovalState oldState,
        ApprovalState newState,
        ApprovalProcess process,
        Guid userId,
        ShortUserDto? preloadedUser,
        string? comment,
        DateTime? publishDateTime,
        CancellationToken cancellationToken)
    {
        // Entering InEditing counts as a cancellation unless the process comes from New, Overdue
        // or Published.
        if (oldState
            is not ApprovalState.New
            and not ApprovalState.Overdue
            and not ApprovalState.Published
            && newState == ApprovalState.InEditing)
        {
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.ApprovalCancelled,
                new HistoryActionTypes.ApprovalCancelledPayload(), userId, comment, cancellationToken,
                preloadedUser);
        }
        else if (oldState == ApprovalState.Approved
                 && newState == ApprovalState.ScheduledPublication
                 && publishDateTime.HasValue)
        {
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.PublishScheduled,
                new HistoryActionTypes.PublishedScheduledPayload(publishDateTime.Value),
                userId, comment, cancellationToken, preloadedUser);
        }
        else if (oldState == ApprovalState.ScheduledPublication && newState == ApprovalState.Approved)
        {
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.PublishScheduleCancelled,
                new HistoryActionTypes.PublishScheduleCancelledPayload(), userId, comment, cancellationToken,
                preloadedUser);
        }
        else if (oldState == ApprovalState.Approval
                 && newState == ApprovalState.Paused)
        {
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.StageApprovalDateExpired,
                new HistoryActionTypes.StageApprovalDateExpiredPayload(), userId, comment, cancellationToken,
                preloadedUser);
        }
        else
        {
            await _historyService.AddStatusChangeHistoryAsync(
                process, newState, userId, comment, cancellationToken, preloadedUser);
        }
    }

    /// <summary>
    /// Forks a draft when editing restarts after Approved, Published or ScheduledPublication, or
    /// after New when the map already has a published version (number above 0). From Approval,
    /// Overdue or Paused no draft is created; a failure is logged and rethrown.
    /// </summary>
    private async Task CreateDraftOnInEditingEntryAsync(
        ApprovalState oldState,
        ApprovalProcess process,
        Guid userId,
        Guid? parentBranchId,
        CancellationToken cancellationToken)
    {
        var needDraft = oldState
            is ApprovalState.Approved
            or ApprovalState.Published
            or ApprovalState.ScheduledPublication;
        if (!needDraft && oldState == ApprovalState.New)
        {
            var latestPublishedVersion = await _publishedVersionRepository
                .GetLatestPublishedVersionNumberAsync(process.MapId, cancellationToken);
            needDraft = latestPublishedVersion > 0;
        }

        if (needDraft)
        {
            try
            {
                await _publicationService.CreateNewDraftOnReturnToEditingAsync(
                    process.MapId, userId, parentBranchId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create new draft for MapId {MapId} on return to editing",
                    process.MapId);
                throw;
            }
        }
    }

    /// <summary>
    /// Takes the map's highest PublishedVersionNumber and sets PublishedAt only if it is still
    /// null, so repeated calls keep the first time. The change stays on the tracked entity for the
    /// caller's save; a map with no versions is left alone.
    /// </summary>
    private async Task MarkLatestVersionAsPublishedAsync(Guid mapId, CancellationToken ct)
    {
        var latestVersion = await _dbContext.PublishedVersions
            .Where(p => p.MapId == mapId)
            .OrderByDescending(p => p.PublishedVersionNumber)
            .FirstOrDefaultAsync(ct);

        if (latestVersion is not null)
        {
            if (latestVersion.PublishedAt == null)
            {
                latestVersion.PublishedAt = _timeProvider.UtcNow;
            }
        }
    }

    private async Task<ApprovalProcess?> TryGetApprovalProcessAsync(Guid processId,
        CancellationToken cancellationToken)
    {
        var process = await _dbContext.ApprovalProcesses
            .GetBySpecAsync(new ApprovalProcessWithStatesAndHistorySpec(processId),
                cancellationToken);
        return process;
    }

    /// <summary>
    /// Throwing variant for callers that need the process to exist; it logs a warning and throws
    /// NotFound.
    /// </summary>
    private async Task<ApprovalProcess> GetApprovalProcessAsync(Guid processId,
        CancellationToken cancellationToken)
    {
        var process = await TryGetApprovalProcessAsync(processId, cancellationToken);
        if (process is null)
        {
            _logger.LogWarning("Process not found: {ProcessId}", processId);
            throw new NotFoundException(_localizer["ProcessNotFound"]);
        }

        return process;
    }

    private async Task<ApprovalTemplate> GetApprovalTemplateAsync(Guid templateId,
        CancellationToken cancellationToken)
    {
        var template = await _dbContext.ApprovalTemplates
            .GetBySpecAsync(new ApprovalTemplateWithStatesSpec(templateId), cancellationToken);
        if (template is null)
        {
            _logger.LogWarning("Approval template not found: {TemplateId}", templateId);
            throw new NotFoundException(_localizer["ApprovalTemplateNotFound"]);
        }

        return template;
    }

    /// <summary>
    /// Copies the template's publish and ban flags onto the process, so later approver edits are
    /// checked against the flags that applied when the run started.
    /// </summary>
    private void UpdateProcessState(ApprovalProcess process, StartApprovalRequestDto request,
        ApprovalTemplate templateEntity)
    {
        process.CurrentState = ApprovalState.Approval;
        process.ApprovalTemplateId = request.ApprovalTemplateId;
        process.PublishImmediately = templateEntity.PublishImmediately;
        process.BanChangeApprovers = templateEntity.BanChangeApprovers;
        process.BanChangeApproverDeputies = templateEntity.BanChangeApproverDeputies;
        process.StageRuns.Clear();
        process.IsTemplateEdited = request.EditedTemplate is not null;
        process.PublishDateTime = null;
    }

    /// <summary>
    /// Wraps the edited stages in a copy of the template's header values, so the same validator
    /// that checks templates also checks the edited stages.
    /// </summary>
    private async Task ValidateEditedStagesAsync(
        ApprovalTemplate templateEntity,
        List<ApprovalStageDto> stages,
        CancellationToken cancellationToken)
    {
        var templateForValidation = new ApprovalTemplateDto
        {
            Id = templateEntity.Id,
            TemplateName = templateEntity.TemplateName,
            ApprovalName = templateEntity.ApprovalName,
            ApprovalDescription = templateEntity.ApprovalDescription,
            PublishImmediately = templateEntity.PublishImmediately,
            BanChangeApprovers = templateEntity.BanChangeApprovers,
            BanChangeApproverDeputies = templateEntity.BanChangeApproverDeputies,
            Stages = stages,
        };

        await _templateValidator.ValidateAndThrowAsync(templateForValidation, cancellationToken);
    }

    /// <summary>
    /// Maps a target state to the trigger fired on the state machine. New has no trigger and
    /// throws, but the public MoveToNextStateAsync handles New before it gets here. Approved maps
    /// to Publish, the same trigger that is fired again when a publish-immediately run chains into
    /// publication.
    /// </summary>
    private ApprovalTrigger DetermineTrigger(ApprovalState newState)
    {
        return newState switch
        {
            ApprovalState.InEditing => ApprovalTrigger.StartEditing,
            ApprovalState.Approval => ApprovalTrigger.StartApproval,
            ApprovalState.Overdue => ApprovalTrigger.MarkOverdue,
            ApprovalState.Approved => ApprovalTrigger.Publish,
            ApprovalState.Published => ApprovalTrigger.CompletePublication,
            ApprovalState.ScheduledPublication => ApprovalTrigger.SchedulePublication,
            ApprovalState.Paused => ApprovalTrigger.Pause,
            _ => throw new Exception("Unsupported state transition trigger"),
        };
    }

    /// <summary>
    /// Post-commit follow-up. Reaching Published or Approved deletes pending scheduled publication
    /// jobs, and leaving Approval deletes pending stage deadline checks; both are matched by method
    /// name on this type, so renaming either method changes what is found. The notification service
    /// then handles the change.
    /// </summary>
    private async Task HandlePostStateChangeAsync(
        ApprovalProcess process,
        ApprovalState? newState,
        ApprovalState? oldState,
        Guid? initiatorId,
        bool publishImmediately,
        CancellationToken cToken)
    {
        if (newState is ApprovalState.Published or ApprovalState.Approved)
        {
            await _publicationService.DeleteScheduledJobsAsync(process.ProcessId, nameof(MoveToNextStateAsync), typeof(ApprovalProcessService));
        }

        if (oldState is ApprovalState.Approval && process.CurrentState != ApprovalState.Approval)
        {
            await _publicationService.DeleteScheduledJobsAsync(process.ProcessId, nameof(CheckVotesAndUpdateStageAsync), typeof(ApprovalProcessService));
        }

        await _notificationService.HandlePostStateChangeAsync(
            process, newState, oldState, initiatorId, publishImmediately, cToken);
    }

    /// <summary>
    /// Evaluates the stage's votes at the current time. A true hasAccepted completes the stage,
    /// with Guid.Empty in the history entry, and then either approves the process on the last stage
    /// or opens the next one. A false result sends the process to Overdue, and null means voting is
    /// still open, so nothing happens.
    /// </summary>
    private async Task CheckStageCompletionAsync(ApprovalProcess process, ApprovalStageRun currentStage,
        Guid userId, CancellationToken cancellationToken)
    {
        var voteSummary = currentStage.GetVoteResults(_timeProvider.UtcNow);
        if (voteSummary.hasAccepted.HasValue && voteSummary.hasAccepted.Value)
        {
            var isLastStage = _stageService.IsLastStage(process, currentStage);

            var stagePayload = new HistoryActionTypes.StageCompletedPayload(
                currentStage.StageName, currentStage.Order);
            await _historyService.AddHistoryAsync(
                process, ApprovalHistoryActionType.StageCompleted, stagePayload,
                Guid.Empty, null, cancellationToken);

            if (isLastStage)
            {
                await MoveToNextStateAsync(process, ApprovalState.Approved, Guid.Empty, string.Empty,
                    cancellationToken);
            }
            else
            {
                await StartNextStage(process, currentStage, userId, cancellationToken);
            }
        }
        else if (voteSummary.hasAccepted.HasValue)
        {
            await MoveToNextStateAsync(process, ApprovalState.Overdue, Guid.Empty, string.Empty, cancellationToken);
        }
    }

    /// <summary>
    /// Opens the stage after previousStage (null for the first stage) and deletes the previous
    /// stage's deadline job by its stage id. It then schedules a check at the new stage's
    /// EndDateTime when the stage has a deadline or is already past it; in those cases EndDateTime
    /// must be set.
    /// </summary>
    public async Task StartNextStage(ApprovalProcess process, ApprovalStageRun? previousStage,
        Guid userId, CancellationToken cancellationToken)
    {
        var currentStage = await _stageService.StartNextStageAsync(process, previousStage, userId, cancellationToken);

        if (previousStage != null)
        {
            await _publicationService.DeleteScheduledJobsAsync(process.ProcessId, nameof(CheckVotesAndUpdateStageAsync),
                typeof(ApprovalProcessService), previousStage.Id);
        }

        // Schedule vote verification if applicable
        if (currentStage.HasIsApprovalTimeExpiration || currentStage.IsApprovalTimeExpired(_timeProvider.UtcNow))
        {
            BackgroundJob.Schedule(
                () => CheckVotesAndUpdateStageAsync(process.ProcessId, currentStage.Id, CancellationToken.None),
                currentStage.EndDateTime!.Value);
            _logger.LogInformation(
                "Scheduled a vote verification task for process {ProcessId}, stage {StageRunId} at {EndDateTime}",
                process.Id, currentStage.Id, currentStage.EndDateTime);
        }
    }

    /// <summary>
    /// Hangfire entry point that runs at a stage's end time in its own transaction. A missing stage
    /// run is logged and nothing is saved. An accepted stage advances or approves the process; a
    /// decided but not accepted stage goes to Overdue when it limits approval time and to Approved
    /// otherwise; an undecided stage changes nothing.
    /// </summary>
    public async Task CheckVotesAndUpdateStageAsync(Guid processId, Guid stageRunId, CancellationToken cToken)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cToken);
        try
        {
            var process = await GetApprovalProcessAsync(processId, cToken);
            var stage = process.StageRuns.FirstOrDefault(sr => sr.Id == stageRunId);
            if (stage is null)
            {
                _logger.LogError("StageRun with ID {StageRunId} not found in process {ProcessId}",
                    stageRunId, processId);
                return;
            }

            // Votes are evaluated at the moment the job runs, not at the scheduled time.
            var result = stage.GetVoteResults(_timeProvider.UtcNow).hasAccepted;

            if (result.HasValue && result.Value)
            {
                var isLastStage = _stageService.IsLastStage(process, stage);
                if (isLastStage)
                {
                    await MoveToNextStateAsync(process, ApprovalState.Approved, Guid.Empty,
                        string.Empty, cToken);
                }
                else
                {
                    await StartNextStage(process, stage, Guid.Empty, cToken);
                }

                await _dbContext.SaveChangesAsync(cToken);
                await transaction.CommitAsync(cToken);

                // Published is checked as well, because a publish-immediately run can be published
                // in the same call; any other state is reported as no new state.
                var newState = process.CurrentState == ApprovalState.Approved
                    ? ApprovalState.Approved
                    : process.CurrentState == ApprovalState.Published
                        ? ApprovalState.Published
                        : (ApprovalState?)null;

                await HandlePostStateChangeAsync(
                    process, newState, ApprovalState.Approval,
                    Guid.Empty, process.PublishImmediately, cToken);
            }
            else if (result.HasValue)
            {
                if (stage.LimitApprovalTime)
                {
                    // A fixed comment text is used here instead of the localized TimeOver message
                    // that RecordVoteAsync uses.
                    await MoveToNextStateAsync(process, ApprovalState.Overdue,
                        Guid.Empty, "Время на утверждение истекло", cToken);
                }
                else
                {
                    await MoveToNextStateAsync(process, ApprovalState.Approved,
                        Guid.Empty, "", cToken);
                }

                await _dbContext.SaveChangesAsync(cToken);
                await transaction.CommitAsync(cToken);

                var newState = process.CurrentState switch
                {
                    ApprovalState.Overdue => ApprovalState.Overdue,
                    ApprovalState.Approved => ApprovalState.Approved,
                    ApprovalState.Published => ApprovalState.Published,
                    _ => (ApprovalState?)null,
                };

                await HandlePostStateChangeAsync(
                    process, newState, ApprovalState.Approval,
                    Guid.Empty, process.PublishImmediately, cToken);
            }
        }
        catch
        {
            await transaction.RollbackAsync(cToken);
            throw;
        }
    }
}
