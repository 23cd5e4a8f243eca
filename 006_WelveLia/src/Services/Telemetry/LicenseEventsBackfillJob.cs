/*
 * Copies user–license assignments that have no journal event yet into the telemetry license
 * journal as Assigned events. It reads relationships with their licenses and open activation
 * records from the main context, and reads the license UIDs already journaled for this client from
 * the telemetry context. It then adds the new events and saves them all in one call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
/// <summary>
/// Однократный перенос существующих назначений лицензий в журнал телеметрии.
/// Журнал наполняется при назначении лицензии, поэтому лицензии,
/// назначенные до его появления, без переноса не попали бы в аналитику.
/// </summary>
internal sealed class LicenseEventsBackfillJob(PSDatabaseContext db, TelemetryDbContext telemetryDb,
    IMetricsUserHasher userHasher, ILicenseConfigProvider licenseConfigProvider,
    ILogger<LicenseEventsBackfillJob> logger) : IScopedService
{
    /// <summary>
    /// Переносит активные назначения лицензий, отсутствующие в журнале.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    public async Task Execute(CancellationToken cancellationToken)
    {
        try
        {
            // The installation's license UID serves as ClientId both for the journal filter and
            // for the user hash.
            string clientId = licenseConfigProvider.GetLicenseUid();
            // Every relationship row is loaded, with its license, because the license's UID, type
            // and concurrency go into each event.
            UserLicenseRelationship[] activeRelationships = await db.UserLicenseRelationships
                .AsNoTracking().Include(r => r.UserLicense).ToArrayAsync(cancellationToken);

            if (activeRelationships.Length == 0)
                return;

            var licenseIds = activeRelationships.Select(r => r.UserLicenseId).ToHashSet();
            // Only activations without an EndDate count; they are matched to each user and license
            // in memory below.
            UserLicenseActivationHistory[] openActivations = await db.UserLicenseActivationHistoryRecords
                .AsNoTracking().Where(h => licenseIds.Contains(h.UserLicenseId))
                .Where(h => h.EndDate == null).ToArrayAsync(cancellationToken);
            // Duplicates are checked by license UID only, so once a license has any event, later
            // runs skip all its relationships. The set is not updated inside the loop, so each
            // relationship on an unrecorded license gets its own event.
            HashSet<string> recordedLicenses = await telemetryDb.LicenseEvents
                .Where(e => e.ClientId == clientId).Select(e => e.LicenseUid)
                .ToHashSetAsync(cancellationToken);

            foreach (UserLicenseRelationship relationship in activeRelationships)
            {
                if (recordedLicenses.Contains(relationship.UserLicense.LicenseUID)) continue;

                // The latest open activation is used: of open dates 1 March and 5 March, 5 March
                // wins. With none, the current UTC time is used.
                DateTime? activatedAt = openActivations
                    .Where(h => h.UserId == relationship.UserId)
                    .Where(h => h.UserLicenseId == relationship.UserLicenseId)
                    .OrderByDescending(h => h.ActivationDate)
                    .FirstOrDefault()?.ActivationDate;

                // Guid.Parse throws on a UserId that is not a GUID. The catch below logs it, and
                // no event from this run is saved, since saving happens after the loop.
                telemetryDb.Add(new LicenseEvent
                {
                    ClientId = clientId,
                    UserHash = userHasher.Hash(Guid.Parse(relationship.UserId), clientId),
                    LicenseUid = relationship.UserLicense.LicenseUID,
                    LicenseType = relationship.UserLicense.LicenseType,
                    IsConcurrent = relationship.UserLicense.IsConcurrent,
                    Operation = LicenseEventOperation.Assigned,
                    Method = relationship.UserLicense.IsConcurrent
                        ? LicenseEventMethod.Concurrent
                        : LicenseEventMethod.Named,
                    OccurredAt = activatedAt.HasValue
                        ? new DateTimeOffset(activatedAt.Value, TimeSpan.Zero)
                        : DateTimeOffset.UtcNow
                });
            }
            await telemetryDb.SaveChangesAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; any other failure is only logged.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось перенести существующие назначения лицензий в журнал телеметрии");
        }
    }
}
