/*
 * Records and reads the audit trail of an approval process. AddHistoryAsync builds a history row
 * holding a JSON payload and a JSON snapshot of the acting user, and AddStatusChangeHistoryAsync
 * wraps it for status changes. Both only stage the row in the shared PSDatabaseContext, so the
 * caller's later SaveChangesAsync is what stores it. GetProcessHistoryAsync returns stored entries
 * grouped by calendar day. The two comment methods each edit one entry inside a transaction and
 * then read it back as a DTO.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories.Specifications.Approval;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Handles creation, retrieval, and management of approval process history.
/// Tracks all changes, comments, and actions during the approval workflow lifecycle.
/// </summary>
public class ApprovalHistoryService : IApprovalHistoryService
{
    /// <summary>
    /// This is the shared unit of work: history rows added by this class are written only when this
    /// context is saved.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly ILogger<ApprovalHistoryService> _logger;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IUserQueryService _userQueryService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApprovalHistoryService"/> class.
    /// </summary>
    /// <param name="dbContext">Database context for history persistence.</param>
    /// <param name="userQueryService">Service for user operations.</param>
    /// <param name="timeProvider">Provider for current time operations.</param>
    /// <param name="logger">Logger for diagnostic information.</param>
    /// <param name="localizer">Localizer for user-facing messages.</param>
    public ApprovalHistoryService(
        PSDatabaseContext dbContext,
        IUserQueryService userQueryService,
        IDateTimeProvider timeProvider,
        ILogger<ApprovalHistoryService> logger,
        IStringLocalizer<SharedResource> localizer)
    {
        _dbContext = dbContext;
        _userQueryService = userQueryService;
        _dateTimeProvider = timeProvider;
        _logger = logger;
        _localizer = localizer;
    }

    /// <inheritdoc/>
    public async Task AddHistoryAsync(
        ApprovalProcess process,
        ApprovalHistoryActionType actionType,
        HistoryActionPayload actionData,
        Guid userId,
        string? comment,
        CancellationToken cancellationToken,
        ShortUserDto? preloadedUser = null)
    {
        // A caller that already loaded the user can pass it in to skip the lookup below; the
        // lookup runs only when no user was supplied and userId is not Guid.Empty.
        var user = preloadedUser;

        if (user == null && userId != Guid.Empty)
        {
            user = await _userQueryService.GetShortUserByIdAsync(userId.ToString(), cancellationToken);
        }

        // ChangedBy depends on userId alone: with Guid.Empty it is null even when preloadedUser
        // was given, so such entries carry no author. ChangedOn comes from the injected provider
        // in UTC.
        var processHistory = new ApprovalProcessHistory
        {
            Id = Guid.NewGuid(),
            ApprovalProcessId = process.Id,
            ApprovalProcess = process,
            ActionType = actionType,
            ActionPayloadJson = actionData is null ? null : JsonConvert.SerializeObject(actionData),
            ChangedBy = userId == Guid.Empty ? null : JsonConvert.SerializeObject(user),
            Comment = comment,
            ChangedOn = _dateTimeProvider.UtcNow
        };

        await _dbContext.ApprovalProcessHistories.AddAsync(processHistory, cancellationToken);
        // Adding to the navigation collection as well keeps the in-memory process in step with the
        // staged row; no SaveChangesAsync is issued here, so nothing reaches the database until
        // the caller saves.
        process.Histories.Add(processHistory);
    }

    /// <inheritdoc/>
    public async Task AddStatusChangeHistoryAsync(
     ApprovalProcess process,
     ApprovalState approvalState,
     Guid userId,
     string? comment,
     CancellationToken cancellationToken,
     ShortUserDto? preloadedUser = null)
    {
        // The new state travels in a StatusChangedPayload, which AddHistoryAsync serializes into
        // ActionPayloadJson.
        var payload = new StatusChangedPayload(approvalState);
        await AddHistoryAsync(
            process,
            ApprovalHistoryActionType.StatusChanged,
            payload,
            userId,
            comment,
            cancellationToken,
            preloadedUser);
    }

    /// <inheritdoc/>
    public async Task<IDictionary<string, ApprovalProcessHistoryDto[]>> GetProcessHistoryAsync(
        Guid processId,
        CancellationToken cancellationToken)
    {
        var process = await _dbContext.ApprovalProcesses
            .GetBySpecAsync(new ApprovalProcessRunSpec(processId), cancellationToken);

        // An unknown id is logged and surfaced as a NotFoundException with a localized message,
        // not as an empty dictionary.
        if (process == null)
        {
            _logger.LogWarning("Process not found for history: {ProcessId}", processId);
            throw new NotFoundException(_localizer["ProcessNotFound"]);
        }

        var spec = new ApprovalProcessHistoriesDictionaryDtoSpec(process.Id);
        var dtos = await _dbContext.ApprovalProcessHistories
            .ListBySpecAsync(spec, cancellationToken);

        // Entries are bucketed by the date part of ChangedOn, e.g. entries at 09:15 and 17:40 on
        // the same day share one array. Each key is DateTime.ToString() of that day's midnight
        // value, so its text follows the current culture.
        var dictionary = dtos
            .GroupBy(x => x.ChangedOn.Date)
            .ToDictionary(x => x.Key.ToString(), x => x.ToArray());

        return dictionary;
    }

    /// <inheritdoc/>
    public async Task<ApprovalProcessCommentsDto> GetApprovalComments(Guid mapId, CancellationToken cancellationToken)
    {
        var spec = new ApprovalProcessCommentsSpec(mapId);

        // Returns whatever the projection spec yields for mapId; no not-found check is made here.
        var result = await _dbContext.ApprovalProcesses.GetBySpecAsync(spec, cancellationToken);
        return result;
    }

    /// <inheritdoc/>
    public async Task<ApprovalHistoryCommentDto> UpdateApprovalComment(Guid historyId, string updatedComment, CancellationToken cancelToken)
    {
        // The transaction wraps the save; any exception inside the try block triggers a rollback
        // and is then rethrown.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancelToken);

        try
        {
            // FindAsync checks tracked entities before querying the database; a missing id throws
            // NotFoundException with a localized message.
            var history = await _dbContext.ApprovalProcessHistories.FindAsync([historyId], cancelToken)
                ?? throw new NotFoundException(_localizer["HistoryNotFound"]);

            history.Comment = updatedComment;
            _dbContext.ApprovalProcessHistories.Update(history);

            await _dbContext.SaveChangesAsync(cancelToken);
            await transaction.CommitAsync(cancelToken);
            // After the commit, the entry is read again through a spec so it is returned in the
            // comment DTO shape rather than as the entity.
            var spec = new ApprovalHistoryCommentSpec(history.Id);
            var updatedHistory = await _dbContext.ApprovalProcessHistories.GetBySpecAsync(spec, cancelToken);

            return updatedHistory;
        }
        catch
        {
            await transaction.RollbackAsync(cancelToken);
            throw;
        }
    }

    public async Task<ApprovalHistoryCommentDto> RemoveApprovalComment(Guid historyId, CancellationToken cancelToken)
    {
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancelToken);

        try
        {
            var history = await _dbContext.ApprovalProcessHistories.FindAsync([historyId], cancelToken)
                ?? throw new NotFoundException(_localizer["HistoryNotFound"]);

            // The comment is cleared to an empty string rather than null; otherwise the flow
            // matches UpdateApprovalComment.
            history.Comment = string.Empty;
            _dbContext.ApprovalProcessHistories.Update(history);
            await _dbContext.SaveChangesAsync(cancelToken);
            await transaction.CommitAsync(cancelToken);

            var spec = new ApprovalHistoryCommentSpec(history.Id);
            var updatedHistory = await _dbContext.ApprovalProcessHistories.GetBySpecAsync(spec, cancelToken);

            return updatedHistory;
        }
        catch
        {
            await transaction.RollbackAsync(cancelToken);
            throw;
        }
    }
}
