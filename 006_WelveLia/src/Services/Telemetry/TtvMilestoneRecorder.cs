/*
 * Keeps, per entity and milestone type, the earliest UTC time the milestone was reached. It does
 * this with a single PostgreSQL upsert, so repeat calls never move the stored time later.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
/// <summary>
/// Однократная фиксация этапов назревания в UTC, см.
/// <see cref="ITtvMilestoneRecorder.RecordFirstOccurrence"/>.
/// </summary>
internal sealed class TtvMilestoneRecorder(TelemetryDbContext dbContext,
    IDateTimeProvider dateTimeProvider, ILogger<TtvMilestoneRecorder> logger) : ITtvMilestoneRecorder, IScopedService
{
    /// <inheritdoc />
    public async Task RecordFirstOccurrence(Guid entityId, TtvMilestoneType milestoneType,
        CancellationToken cancellationToken = default)
    {
        // The time is read outside the try block, so a failing clock provider is not swallowed by
        // the catch.
        DateTime now = dateTimeProvider.UtcNow;
        try
        {
            // Interpolated values are sent as SQL parameters. ON CONFLICT needs a unique index or
            // constraint on (EntityId, MilestoneType). On a clash, LEAST keeps the older time:
            // stored 09:00 and now 10:00 keeps 09:00.
            await dbContext.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO "Telemetry"."TtvMilestones" ("EntityId", "MilestoneType", "OccurredAt")
                VALUES ({entityId}, {(int)milestoneType}, {now})
                ON CONFLICT ("EntityId", "MilestoneType") DO UPDATE
                SET "OccurredAt" = LEAST("TtvMilestones"."OccurredAt", EXCLUDED."OccurredAt")
                """, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still reaches the caller.
            throw;
        }
        catch (Exception ex)
        {
            // Отчёт по назреванию нельзя делать источником отказов прикладного шага,
            // данные восстановимы повторным запуском шага.
            logger.LogError(ex, "Не удалось записать этап TTV {MilestoneType} для {EntityId}",
                milestoneType, entityId);
        }
    }
}
