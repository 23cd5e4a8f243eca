/*
 * Changes a business process's observability mode, records each change as an audit log row, and
 * pushes a hub notification once the change is saved. ChangeModeAsync checks the mode, source,
 * reason and resume time, then updates the process and adds the log row in a single save. When a
 * resume time is given, the prior mode is kept so that ResumeDueAsync, given the current time, can
 * later switch back to it and log that switch as the scheduler. Broadcast failures are only logged
 * and never undo a saved change. GetLogAsync reads the audit trail newest first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Intelligence;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class BusinessProcessObservabilityService(
    AiDbContext dbContext,
    IIntelligenceHubBroadcaster hubBroadcaster,
    ILogger<BusinessProcessObservabilityService> logger)
{
    public async Task<BusinessProcess> ChangeModeAsync(
        Guid businessProcessId,
        string toMode,
        Guid actorUserId,
        string? reason,
        DateTime? autoResumeAt,
        string source,
        CancellationToken cancellationToken)
    {
        // All argument checks run before the database is read, so bad input throws
        // ArgumentException without touching any row.
        if (!ObservabilityMode.All.Contains(toMode))
            throw new ArgumentException(
                $"Недопустимый ObservabilityMode '{toMode}'. Ожидается одно из: {string.Join(", ", ObservabilityMode.All)}",
                nameof(toMode));

        if (!ObservabilityChangeSource.All.Contains(source))
            throw new ArgumentException($"Недопустимый ObservabilityChangeSource '{source}'", nameof(source));

        // Only Off demands a reason; other modes accept a null or blank reason, which is stored as
        // null.
        if (toMode == ObservabilityMode.Off && string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException(
                "Переход в Off требует непустой причины (compliance / audit).",
                nameof(reason));

        // The value is compared as is against DateTime.UtcNow without checking its Kind, so it
        // must already be UTC; a time equal to or before now is rejected.
        if (autoResumeAt is { } resumeAt && resumeAt <= DateTime.UtcNow)
            throw new ArgumentException("ObservabilityResumeAt должен быть в будущем (UTC).", nameof(autoResumeAt));

        var process = await dbContext.BusinessProcesses
                          .FirstOrDefaultAsync(bp => bp.Id == businessProcessId, cancellationToken)
                      ?? throw new InvalidOperationException(
                          $"BusinessProcess {businessProcessId} не найден (или архивирован)");

        var fromMode = process.Observability;

        // Idempotence — повторный вызов с тем же режимом аудит не дублирует
        if (fromMode == toMode && autoResumeAt is null && reason is null)
        {
            logger.LogDebug(
                "ChangeMode: BusinessProcessId={BusinessProcessId} уже в режиме {Mode}, no-op",
                businessProcessId, toMode);
            return process;
        }

        // The previous mode is stored only when a timer is set, and it is what ResumeDueAsync
        // restores. A change without a timer clears both fields, which cancels any pending
        // auto-resume. A same-mode call with a reason or a timer does not return early: Off to Off
        // with reason "x" writes a new Off to Off log row, and if it sets a timer, Previous equals
        // the current mode, so the resume later only clears the timer.
        process.PreviousObservability = autoResumeAt is null ? null : fromMode;
        process.ObservabilityResumeAt = autoResumeAt;
        process.Observability = toMode;
        // A whitespace-only reason becomes null and others are trimmed; the log row copies this
        // normalized value, not the raw argument.
        process.ObservabilityReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        process.UpdatedAt = DateTime.UtcNow;

        var auditLog = new BusinessProcessObservabilityLog
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = businessProcessId,
            ActorUserId = actorUserId,
            FromMode = fromMode,
            ToMode = toMode,
            Reason = process.ObservabilityReason,
            AutoResumeAt = autoResumeAt,
            Source = source,
            ChangedAt = DateTime.UtcNow
        };
        dbContext.BusinessProcessObservabilityLogs.Add(auditLog);

        // The process update and its log row go through one SaveChangesAsync call, so they are
        // persisted together.
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "ChangeMode: BusinessProcessId={BusinessProcessId} {FromMode} → {ToMode} (actor={ActorUserId}, source={Source}, resumeAt={ResumeAt})",
            businessProcessId, fromMode, toMode, actorUserId, source, autoResumeAt);

        // Broadcasting runs only after the save succeeds, so clients are never told of a change
        // that was not stored; reason and time come from the log row so the payload matches it.
        await TryBroadcastAsync(businessProcessId, fromMode, toMode, actorUserId, source,
            auditLog.Reason, auditLog.ChangedAt, cancellationToken);

        return process;
    }

    /// <summary>
    /// Catches every exception, including cancellation raised during the send, and logs it as a
    /// warning, so the caller's saved result stands regardless.
    /// </summary>
    private async Task TryBroadcastAsync(
        Guid businessProcessId,
        string fromMode,
        string toMode,
        Guid actorUserId,
        string source,
        string? reason,
        DateTime changedAt,
        CancellationToken cancellationToken)
    {
        try
        {
            await hubBroadcaster.SendObservabilityChangedAsync(
                businessProcessId,
                new ObservabilityChangedPayload(
                    BusinessProcessId: businessProcessId,
                    FromMode: fromMode,
                    ToMode: toMode,
                    ActorUserId: actorUserId,
                    Source: source,
                    Reason: reason,
                    ChangedAt: changedAt),
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "ChangeMode: сбой broadcast для BusinessProcessId={BusinessProcessId} (изменение в БД сохранено)",
                businessProcessId);
        }
    }

    public async Task<IReadOnlyList<BusinessProcessObservabilityLog>> GetLogAsync(
        Guid businessProcessId,
        int limit,
        CancellationToken cancellationToken)
    {
        // Accepts 1 through 1000; for example 0 or 1001 throws before any query.
        if (limit is <= 0 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(limit), "limit ∈ (0, 1000]");

        // Read-only query without change tracking; rows with equal ChangedAt come back in whatever
        // order the database returns.
        return await dbContext.BusinessProcessObservabilityLogs
            .AsNoTracking()
            .Where(log => log.BusinessProcessId == businessProcessId)
            .OrderByDescending(log => log.ChangedAt)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns how many processes actually switched mode, not how many timers were cleared.
    /// </summary>
    public async Task<int> ResumeDueAsync(DateTime now, CancellationToken cancellationToken)
    {
        // Tracked query, because the loaded entities are modified and saved below.
        var dueProcesses = await dbContext.BusinessProcesses
            .Where(bp => bp.ObservabilityResumeAt != null && bp.ObservabilityResumeAt <= now)
            .ToListAsync(cancellationToken);

        // With nothing due, no save or broadcast happens.
        if (dueProcesses.Count == 0) return 0;

        var resumed = 0;
        var broadcastTargets = new List<(Guid BusinessProcessId, string FromMode, string ToMode)>();

        foreach (var process in dueProcesses)
        {
            var target = process.PreviousObservability;
            // A missing or unchanged previous mode only clears the timer: no mode change, no log
            // row, no broadcast and no count, though the cleared fields are still saved below.
            if (string.IsNullOrEmpty(target) || target == process.Observability)
            {
                process.ObservabilityResumeAt = null;
                process.PreviousObservability = null;
                logger.LogInformation(
                    "ResumeDue: BusinessProcessId={BusinessProcessId} — PreviousObservability пуст/совпадает, чистим таймер",
                    process.Id);
                continue;
            }

            var fromMode = process.Observability;
            process.Observability = target;
            process.PreviousObservability = null;
            process.ObservabilityResumeAt = null;
            // The reason belonged to the timed change and is dropped on resume; UpdatedAt uses the
            // passed-in time, not the clock.
            process.ObservabilityReason = null;
            process.UpdatedAt = now;

            dbContext.BusinessProcessObservabilityLogs.Add(new BusinessProcessObservabilityLog
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = process.Id,
                ActorUserId = WelveLia.AI.Models.Audit.SystemActorIds.Scheduler,
                FromMode = fromMode,
                ToMode = target,
                Reason = "Автовозврат по таймеру ObservabilityResumeAt",
                AutoResumeAt = null,
                Source = ObservabilityChangeSource.Scheduler,
                ChangedAt = now
            });

            // Notifications are queued rather than sent here so that none go out before the batch
            // is saved.
            broadcastTargets.Add((process.Id, fromMode, target));
            resumed++;
            logger.LogInformation(
                "ResumeDue: BusinessProcessId={BusinessProcessId} {FromMode} → {ToMode}",
                process.Id, fromMode, target);
        }

        // All resumed processes and their log rows are saved in one call; if it throws, no
        // broadcast is sent.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Sent one after another; a failed send is logged and the loop carries on with the next
        // process.
        foreach (var (id, from, to) in broadcastTargets)
            await TryBroadcastAsync(id, from, to,
                WelveLia.AI.Models.Audit.SystemActorIds.Scheduler,
                ObservabilityChangeSource.Scheduler,
                "Автовозврат по таймеру ObservabilityResumeAt",
                now, cancellationToken);

        return resumed;
    }
}
