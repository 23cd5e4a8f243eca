/*
 * Fans out the side effects of an approval state change after it has happened: e-mails to map
 * editors, a queued subscriber notice, syncing the approval status into the product tree, and
 * SignalR events for clients. HandlePostStateChangeAsync runs these steps in a fixed order.
 * E-mail, materialization and the Draft and editable-state signals are each caught and logged so
 * they do not abort the rest, while the tree sync and the two status signals are not wrapped.
 * Approver and vote notifications go through SendNotificationAsync, which removes the initiator
 * from the recipients and only enqueues a DTO for a background consumer.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Queues;

namespace WelveLia.Services.ProcessModeling.Approval;

public class ApprovalNotificationService : IApprovalNotificationService
{
    private readonly INotificationQueue<ProcessAprovalChangedNotificationDto> _notificationQueue;
    private readonly INotificationQueue<ApprovalNotificationQueueDto> _approvalNotificationQueue;
    private readonly ISignalRNotificationService _signalRService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IUserQueryService _userQueryService;
    private readonly IBranchMetadataStore _branchMetadataStore;
    private readonly ITreeMaterializerService _treeMaterializerService;
    private readonly ITreeChangeNotificationService _treeChangeNotificationService;
    private readonly ILogger<ApprovalNotificationService> _logger;

    public ApprovalNotificationService(
        INotificationQueue<ProcessAprovalChangedNotificationDto> notificationQueue,
        INotificationQueue<ApprovalNotificationQueueDto> approvalNotificationQueue,
        ISignalRNotificationService signalRService,
        IAccessEvaluationService accessEvaluationService,
        IHttpContextAccessor httpContextAccessor,
        IUserQueryService userQueryService,
        IBranchMetadataStore branchMetadataStore,
        ITreeMaterializerService treeMaterializerService,
        ITreeChangeNotificationService treeChangeNotificationService,
        ILogger<ApprovalNotificationService> logger)
    {
        _notificationQueue = notificationQueue;
        _approvalNotificationQueue = approvalNotificationQueue;
        _signalRService = signalRService;
        _accessEvaluationService = accessEvaluationService;
        _httpContextAccessor = httpContextAccessor;
        _userQueryService = userQueryService;
        _branchMetadataStore = branchMetadataStore;
        _treeMaterializerService = treeMaterializerService;
        _treeChangeNotificationService = treeChangeNotificationService;
        _logger = logger;
    }

    /// <summary>
    /// Steps run one after another. A throw from SyncApprovalStatusAsync, NotifyStatusChangedAsync
    /// or ApprovalStateChangedEvent reaches the caller and skips every later step, because only the
    /// e-mail, materialize, VariantCreated and editable-state steps catch their exceptions. The
    /// subscriber enqueue and ApprovalStateChangedEvent also run when newState is null.
    /// </summary>
    public async Task HandlePostStateChangeAsync(
        ApprovalProcess process,
        ApprovalState? newState,
        ApprovalState? oldState,
        Guid? initiatorId,
        bool publishImmediately,
        CancellationToken cancellationToken)
    {
        // 1. Email. В Draft-мутациях пропускаем.
        try
        {
            // Only NeedsRevision and completion send e-mail. Draft, null and the other Approval
            // transitions send none.
            if (newState == ApprovalState.NeedsRevision)
            {
                await SendApprovalNotificationToEditorsAsync(
                    ApprovalNotificationType.MOVED_TO_REVISION,
                    process,
                    initiatorId,
                    cancellationToken);
            }
            else if (newState == ApprovalState.Published
                     || (newState == ApprovalState.Approval && publishImmediately))
            {
                // Approval with publishImmediately counts as completion, so editors get the same
                // PUBLISHED mail as for Published.
                await SendApprovalNotificationToEditorsAsync(
                    ApprovalNotificationType.PUBLISHED,
                    process,
                    initiatorId,
                    cancellationToken);
            }
        }
        catch (Exception emailEx)
        {
            _logger.LogError(emailEx, "Не удалось отправить email-уведомление при смене статуса процесса {ProcessId}", process.ProcessId);
        }

        // 2. Подписчики (ProcessSubscriber.cs).
        _notificationQueue.Enqueue(new ProcessAprovalChangedNotificationDto { ProcessId = process.ProcessId });

        // 3. Продуктовое дерево: сначала персистируем статус в БД, затем пересобираем
        //    дерево и шлём сигнал SignalR — чтобы перезагрузка страницы по сигналу сразу
        //    видела актуальный статус, а не устаревший до вызова MoveToNextStateAsync.
        if (newState.HasValue)
        {
            // Only Published gets a timestamp. For example, NeedsRevision passes publishedAt =
            // null, so the sync does not record a publication time for non-published states.
            DateTime? publishedAt = newState == ApprovalState.Published ? DateTime.UtcNow : null;
            // This runs before NotifyStatusChangedAsync so that clients reacting to the tree
            // signal read the new status from the database.
            await _treeMaterializerService.SyncApprovalStatusAsync(process.ProcessId, newState.Value, publishedAt, cancellationToken);

            // Для продуктового дерева важен Published (история публикаций).
            // Для черновика НЕ переключаем версию: дерево показывается пользователям,
            // пока админ правит процесс/задачи, а редактор использует данные фронтом.
            if (newState == ApprovalState.Published)
            {
                try
                {
                    await _treeMaterializerService.MaterializeLatestPublishedMapAsync(process.MapId, cancellationToken);
                }
                catch (Exception materializeEx)
                {
                    // Сбой материализации не должен ронять смену статуса —
                    // TreeRebuildWorker восстановит дерево по нерезолвленному статусу.
                    _logger.LogError(materializeEx,
                        "Не удалось материализовать продуктовое дерево для MapId {MapId} при публикации. "
                        + "TreeRebuildWorker восстановит.", process.MapId);
                }
            }

            // This is sent even if materialization failed above, because that failure is only
            // logged.
            await _treeChangeNotificationService.NotifyStatusChangedAsync(process.ProcessId, newState.Value, cancellationToken);
        }

        // 4. SignalR: VariantCreated при Draft.
        if (newState == ApprovalState.Draft)
        {
            try
            {
                var draftBranchId = await _branchMetadataStore.GetLatestDraftBranchIdAsync(process.MapId, cancellationToken);
                if (draftBranchId.HasValue)
                {
                    // Falls back to "System" when there is no initiator, when the initiator is
                    // Guid.Empty, or when the user lookup returns no user or no display name.
                    string initiatorName = "System";
                    if (initiatorId.HasValue && initiatorId.Value != Guid.Empty)
                    {
                        var user = await _userQueryService.GetShortUserByIdAsync(initiatorId.Value.ToString(), cancellationToken);
                        initiatorName = user?.DisplayName ?? "System";
                    }

                    // process.MapId fills both of the first two arguments. With no initiator,
                    // Guid.Empty is sent as its id.
                    await _signalRService.VariantCreatedEvent(
                        process.MapId,
                        process.MapId,
                        draftBranchId.Value,
                        initiatorId ?? Guid.Empty,
                        initiatorName,
                        cancellationToken);
                }
            }
            catch (Exception signalREx)
            {
                _logger.LogError(signalREx, "Failed to send VariantCreated event for MapId {MapId}", process.MapId);
            }
        }

        // 5. SignalR: смена статуса согласования.
        await _signalRService.ApprovalStateChangedEvent(process.MapId, process.ApprovalBranchId, newState, cancellationToken);

        // 6. MapEditableStateChanged — отдельным сигналом, при любой смене режима (в т.ч.
        //    Draft↔OnApproval↔... обратные переходы при откате согласования).
        await SendMapEditableStateChangedEventAsync(process, newState, oldState, initiatorId, cancellationToken);
    }

    public async Task NotifyApproversForCurrentStageAsync(
        ApprovalProcess process,
        ApprovalStageRun stage,
        Guid? initiatorUserId,
        CancellationToken cancellationToken)
    {
        // For a sequential stage, only the lowest-Order approver with HasApproved still null is
        // taken, and that approver's GetWaitingVote ids are used. If three approvers have Order 1,
        // 2 and 3 and the first has voted, only approver 2 is notified. For other stages, every
        // approver's ApproverId is taken.
        var waitingApproverIds = stage.IsSequential()
            ? stage.Approvers
                .Where(a => !a.HasApproved.HasValue)
                .OrderBy(a => a.Order)
                .Take(1)
                .SelectMany(a => a.GetWaitingVote())
                .ToList()
            : stage.Approvers.Select(a => a.ApproverId).ToList();

        // Nothing is queued when no approver is waiting, for example when every approver in a
        // sequential stage has HasApproved set.
        if (!waitingApproverIds.Any()) return;

        await SendNotificationAsync(
            ApprovalNotificationType.VOTE_WAITING,
            waitingApproverIds,
            process,
            initiatorUserId,
            isApproval: false);
    }

    public async Task SendVoteGivenNotificationAsync(
        Guid processId,
        ApprovalProcess process,
        Guid approverId,
        bool isApproved,
        CancellationToken cancellationToken)
    {
        // Recipients are the users with Editor access on the Map resource, keyed by the process id
        // string. Guid.Parse below throws if any returned id is not a Guid.
        var usersIds = await _accessEvaluationService.GetAccessibleUsersIds(
            AccessRuleResourceType.Map,
            processId.ToString(),
            AccessRole.Editor,
            cancellationToken);

        // The voter is passed as the initiator, so SendNotificationAsync drops them from the
        // recipients. isApproved travels as the DTO's IsApproved flag.
        await SendNotificationAsync(
            ApprovalNotificationType.VOTE_GIVEN,
            usersIds.Select(Guid.Parse),
            process,
            approverId,
            isApproved);
    }

    private async Task SendApprovalNotificationToEditorsAsync(
        ApprovalNotificationType notificationType,
        ApprovalProcess process,
        Guid? initiatorId,
        CancellationToken cancellationToken)
    {
        var usersIds = await _accessEvaluationService.GetAccessibleUsersIds(
            AccessRuleResourceType.Map,
            process.ProcessId.ToString(),
            AccessRole.Editor,
            cancellationToken);

        // The initiator is excluded. For example, editors {A, B} with initiator A gives [B]. With
        // no initiator, every editor stays.
        var recipientIds = usersIds
            .Select(Guid.Parse)
            .Where(userId => !initiatorId.HasValue || userId != initiatorId.Value)
            .ToArray();

        // If the initiator was the only editor, nothing is queued and nothing is logged.
        if (!recipientIds.Any()) return;

        _approvalNotificationQueue.Enqueue(new ApprovalNotificationQueueDto
        {
            NotificationType = notificationType,
            Recipients = recipientIds,
            ProcessId = process.ProcessId,
            ProcessName = process.Name,
            InitiatorUserId = initiatorId,
            HttpHostName = _httpContextAccessor.GetHostNameSafe()
        });

        _logger.LogInformation("Queued {NotificationType} notification for process {ProcessId}",
            notificationType, process.ProcessId);
    }

    /// <summary>
    /// The work is synchronous. The returned task is always already completed, and delivery happens
    /// wherever the queue is consumed.
    /// </summary>
    public Task SendNotificationAsync(
        ApprovalNotificationType notificationType,
        IEnumerable<Guid> toUsers,
        ApprovalProcess process,
        Guid? initiatorUserId = null,
        bool isApproval = false)
    {
        // A null or empty list returns at once.
        if (toUsers is null || !toUsers.Any()) return Task.CompletedTask;

        // With initiator A, {A, B} becomes [B], and {A} becomes empty and hits the second early
        // return.
        var recipientIds = initiatorUserId.HasValue
            ? toUsers.Where(userId => userId != initiatorUserId.Value)
            : toUsers;

        // IsApproved is set from isApproval. The editor-wide mails in
        // SendApprovalNotificationToEditorsAsync leave it unset.
        var recipientIdsArray = recipientIds.ToArray();
        if (!recipientIdsArray.Any()) return Task.CompletedTask;

        _approvalNotificationQueue.Enqueue(new ApprovalNotificationQueueDto
        {
            NotificationType = notificationType,
            Recipients = recipientIdsArray,
            ProcessId = process.ProcessId,
            ProcessName = process.Name,
            InitiatorUserId = initiatorUserId,
            IsApproved = isApproval,
            HttpHostName = _httpContextAccessor.GetHostNameSafe()
        });

        return Task.CompletedTask;
    }

    private async Task SendMapEditableStateChangedEventAsync(
        ApprovalProcess process,
        ApprovalState? newState,
        ApprovalState? oldState,
        Guid? initiatorId,
        CancellationToken cancellationToken)
    {
        // Only entering or leaving Draft counts as a change of editability. Draft→Approval sends
        // isEditable false, null→Draft sends true, and Approval→NeedsRevision returns here with no
        // event.
        bool wasEditable = oldState == ApprovalState.Draft;
        bool isEditable = newState == ApprovalState.Draft;

        if (wasEditable == isEditable) return;

        try
        {
            var mapId = process.MapId;
            var branchId = await _branchMetadataStore.GetLatestDraftBranchIdAsync(mapId, cancellationToken);

            // Without a draft branch there is nothing to address the event to, so it is skipped
            // with a warning rather than an error.
            if (!branchId.HasValue)
            {
                _logger.LogWarning("Cannot send MapEditableStateChanged event: no draft branch found for MapId {MapId}", mapId);
                return;
            }

            // The non-editable message embeds the enum name of newState through string
            // interpolation.
            string machineMessage = isEditable
                ? "Процесс согласования переведен в режим редактирования"
                : $"Процесс согласования переведен в статус: {newState}";

            await _signalRService.MapEditableStateChangedEvent(
                mapId,
                branchId.Value,
                isEditable,
                newState,
                machineMessage,
                initiatorId,
                cancellationToken);

            _logger.LogInformation(
                "Sent MapEditableStateChanged event for MapId {MapId}, BranchId {BranchId}, IsEditable: {IsEditable}",
                mapId, branchId.Value, isEditable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MapEditableStateChanged event for process {ProcessId}", process.ProcessId);
        }
    }
}
