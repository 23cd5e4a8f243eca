/*
 * Moves a list of users onto free standard licenses of one type in one batch. It loads the free
 * licenses, the users' current license links and their open activation records, then for each user
 * either adds a new link or repoints the existing one. A replaced non-concurrent license is locked
 * until one day ahead and its open activation is closed. Every user gets a new activation record
 * and telemetry events. Changes are saved once at the end, followed by one security audit entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Helpers;
using WelveLia.Infrastructure;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Shared.Extensions;
using QLicenseCore;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService
    : ILicensesService
{
    public async Task ReplaceUsersLicensesByTypeAsync(List<string> userIds, PMLicenseTypes licType)
    {
        var licenses = await GetFreeUserStandardLicensesByTypeAsync(licType);

        // Fails before any change when free licenses are fewer than users; for example, 3 users
        // with 2 free licenses throws.
        if (licenses.IsEmpty() || licenses.Count < userIds.Count)
            throw new LicenseNotFoundException(localizer["LicNotFound", licType.GetEnumDescriptionOrName()]);

        // The queue hands out one license per user in list order, and the check above ensures
        // there are enough to dequeue.
        var newLicenses = new Queue<UserLicense>(licenses);

        var assignedLicenses = await context.UserLicenseRelationships
            .Include(p => p.UserLicense)
            .Where(p => userIds.Contains(p.UserId))
            .ToArrayAsync();

        var userPrevLicenseIds = assignedLicenses.Select(p => p.UserLicenseId)
            .ToHashSet();

        // The query is skipped when no user holds a license. Only open activations (no end date)
        // are loaded, newest first, so the per-user lookup below finds the latest one.
        var licenseActivations = userPrevLicenseIds.Count == 0
            ? []
            : await context.UserLicenseActivationHistoryRecords
                .Where(p => userPrevLicenseIds.Contains(p.UserLicenseId) &&
                            userIds.Contains(p.UserId) && p.EndDate == null)
                .OrderByDescending(p => p.ActivationDate)
                .ToArrayAsync();

        // This time is one day ahead of now and serves as both the lock time of replaced licenses
        // and the start of new activations.
        var timestamp = timeProvider.UtcNow.AddDays(1);

        var lockedUsersLicenses = new HashSet<string>();

        foreach (var userId in userIds)
        {
            var newUserLicense = newLicenses.Dequeue();

            if (newUserLicense is null)
                throw new LicenseNotFoundException(localizer["LicNotFound", licType.GetEnumDescriptionOrName()]);

            // If a user has several links, only the first one found is repointed.
            var prevUserLicense = assignedLicenses.FirstOrDefault(p => p.UserId == userId);

            if (prevUserLicense is null)
            {
                await context.UserLicenseRelationships.AddAsync(new UserLicenseRelationship
                {
                    UserId = userId,
                    UserLicenseId = newUserLicense.Id
                });
            }
            else
            {
                // Concurrent licenses are neither locked nor listed in the audit message.
                if (!prevUserLicense.UserLicense.IsConcurrent)
                {
                    prevUserLicense.UserLicense.Lock(timestamp);

                    lockedUsersLicenses.Add(prevUserLicense.UserLicense.LicenseUID);

                    context.Update(prevUserLicense.UserLicense);
                }

                var prevUserLicenseActivation = licenseActivations.FirstOrDefault(p => p.UserId == userId);

                if (prevUserLicenseActivation is not null)
                {
                    // The old activation ends at the current time, not at the one-day-ahead
                    // timestamp.
                    prevUserLicenseActivation.EndDate = timeProvider.UtcNow;

                    context.Update(prevUserLicenseActivation);
                }

                // The existing link is reused by changing its license id rather than deleting it
                // and adding a new one.
                prevUserLicense.UserLicenseId = newUserLicense.Id;

                context.Update(prevUserLicense);

                // Record license release
                await appTelemetryService.Record(new(userId),
                    new(prevUserLicense.UserLicense.LicenseUID,
                        prevUserLicense.UserLicense.LicenseType,
                        prevUserLicense.UserLicense.IsConcurrent),
                    new(LicenseEventOperation.Removed, LicenseEventMethod.Manual));
            }

            await context.UserLicenseActivationHistoryRecords.AddAsync(new UserLicenseActivationHistory
            {
                ActivationDate = timestamp,
                UserId = userId,
                UserLicenseId = newUserLicense.Id
            });

            // Record license activation
            await appTelemetryService.Record(new(userId),
                new(newUserLicense.LicenseUID,
                    newUserLicense.LicenseType,
                    newUserLicense.IsConcurrent),
                new(LicenseEventOperation.Assigned, LicenseEventMethod.Manual));
        }

        // Nothing above is persisted until this single save; the telemetry calls have already run
        // by this point.
        await context.SaveChangesAsync();

        // The message lists only the UIDs of locked licenses, comma-separated, and has an empty
        // list when none were locked.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.LicenseUpdated,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            Message = $"{localizer["LicenceId"]}: {string.Join(", ", lockedUsersLicenses)}"
        });
    }
}
