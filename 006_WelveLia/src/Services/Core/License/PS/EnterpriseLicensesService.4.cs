/*
 * Gives a user a license when they have none or their current one is not valid, using a license
 * that is free under the same allocation rule. A first allocation adds a new relation and an
 * activation history row. A reallocation closes the old history row and points the existing
 * relation at the new license. One save commits these changes, then a security audit entry and
 * license telemetry events are written. The whole select-save-log sequence runs while holding
 * _semaphoreSlim, so callers sharing that semaphore run it one at a time.
 */
using System.Security.Claims;
using FluentValidation;
using FluentValidation.Results;
using Mapster;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Identity;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Extensions;
using QLicenseCore;
using Microsoft.Extensions.Localization;
using WelveLia.Shared.Enums;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Services.Interfaces.Telemetry;
using System.Collections.Concurrent;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService : ILicensesService
{
    /// <summary>
    /// Does nothing when the user's current license exists and passes IsNotExpiredAndValid.
    /// </summary>
    public async Task AllocateNewLicenseByUserId(string userId, CancellationToken cancellationToken)
    {
        var userLicenseRelationshipWithLicense = await TryGetLicenseRelationWithLicenseByUserId(userId, cancellationToken);
        if (userLicenseRelationshipWithLicense is null || !IsNotExpiredAndValid(userLicenseRelationshipWithLicense.UserLicense))
        {
            // Set only by a successful wait, so the finally block releases the semaphore only when
            // this call holds it, not after a timeout or a cancelled wait.
            var isSuccess = false;
            try
            {
                // Waits up to one minute, and a cancelled token ends the wait by throwing instead
                // of returning false.
                isSuccess = await _semaphoreSlim.WaitAsync(TimeSpan.FromMinutes(1), cancellationToken);
                if (!isSuccess)
                    throw new TimeoutException("Failed to acquire semaphore for license allocation.");

                // A null result means no license is available under the user's rule, so the call
                // throws before anything is added or saved.
                var availableLicenseWithRuleResult = await GetAvailableLicenseWithSameRule(userId, cancellationToken) ?? throw new AccessValidationException(_localizer["UserNotHasLicense"].ToString());
                var (license, licenseAllocationRule) = availableLicenseWithRuleResult;

                // Both values are taken before the relation is changed below, so prevLicense still
                // refers to the license being replaced.
                var isInitialAllocate = userLicenseRelationshipWithLicense is null;
                var prevLicense = userLicenseRelationshipWithLicense?.UserLicense;

                if (isInitialAllocate)
                {
                    var userLicenseRelationship = new UserLicenseRelationship()
                    {
                        UserId = userId,
                        UserLicense = license
                    };
                    var userLicenseActivationHistory = new UserLicenseActivationHistory()
                    {
                        ActivationDate = _cs.UtcNow,
                        UserId = userId,
                        UserLicenseId = license.Id
                    };
                    _dbContext.UserLicenseRelationships.Add(userLicenseRelationship);
                    _dbContext.UserLicenseActivationHistoryRecords.Add(userLicenseActivationHistory);
                }
                else
                {
                    // Takes the first history row whose license id matches the user's previous
                    // license and stamps its end date; if no row matches, the relation still
                    // moves.
                    var userLicenseActivationHistory = await _dbContext.UserLicenseActivationHistoryRecords
                        .FirstOrDefaultAsync(p => p.UserLicenseId == userLicenseRelationshipWithLicense!.UserLicenseId, cancellationToken);

                    if (userLicenseActivationHistory is not null)
                        userLicenseActivationHistory.EndDate = _cs.UtcNow;

                    // Changing the foreign key on the tracked relation moves the user to the new
                    // license when changes are saved.
                    userLicenseRelationshipWithLicense!.UserLicenseId = license.Id;
                }

                // Both branches are committed here, before any audit or telemetry is written.
                await _dbContext.SaveChangesAsync(cancellationToken);

                // Picks the audit action from license type and concurrency, for example a
                // concurrent TaskMining license maps to TasksLicenseAllocatedFloat; any other type
                // throws InvalidOperationException.
                var actionKey = license.LicenseType switch
                {
                    PMLicenseTypes.TaskMining when license.IsConcurrent => SecurityLoggableAction.TasksLicenseAllocatedFloat,
                    PMLicenseTypes.TaskMining when !license.IsConcurrent => SecurityLoggableAction.TasksLicenseAllocatedAssigned,
                    PMLicenseTypes.WelveLia when license.IsConcurrent => SecurityLoggableAction.PSLicenseAllocatedFloat,
                    PMLicenseTypes.WelveLia when !license.IsConcurrent => SecurityLoggableAction.PSLicenseAllocatedAssigned,
                    _ => throw new InvalidOperationException("Unknown license type allocated")
                };

                // The rule name is the only format argument passed to the localized message.
                var messageResourceKey = isInitialAllocate ? "LicenseNewAllocatedBySameRule" : "LicenseReallocatedBySameRule";

                // Audit: allocation by rule
                var usersDict = await _as.GetUserNamesByIdsDictionary();
                var affectedUserName = usersDict[userId];

                await _staas.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
                {
                    Action = actionKey,
                    ActionResult = AuditOperationResult.Success,
                    Subject = AuditSubject.System,
                    Resource = "User",
                    ResourceId = userId,
                    Message = string.Format(_localizer[messageResourceKey], licenseAllocationRule.Name),
                    Payload = new
                    {
                        UserName = affectedUserName,
                        LicenseType = license.LicenseType.ToString(),
                        IsConcurrent = license.IsConcurrent.ToString(),
                        AllocationRuleName = licenseAllocationRule.Name,
                        AllocationRuleId = licenseAllocationRule.Id.ToString()
                    }
                }, cancellationToken);

                // Telemetry: deallocate last active license (if any) and allocate a new one
                if (prevLicense is not null)
                {
                    // On reallocation, a Removed event for the old license is recorded before the
                    // Assigned event; userId must be a valid Guid string or Guid.Parse throws.
                    await _licenseEventTelemetry.Record(
                        Guid.Parse(userId),
                        new LicenseDescriptor(prevLicense.LicenseUID, prevLicense.LicenseType, prevLicense.IsConcurrent),
                        new LicenseEventDetails(LicenseEventOperation.Removed, LicenseEventMethod.Automatic),
                        cancellationToken);
                }

                await _licenseEventTelemetry.Record(
                    Guid.Parse(userId),
                    new LicenseDescriptor(license.LicenseUID, license.LicenseType, license.IsConcurrent),
                    new LicenseEventDetails(LicenseEventOperation.Assigned, LicenseEventMethod.Automatic),
                    cancellationToken);
            }
            finally
            {
                // Runs even when allocation, saving or logging throws, so an acquired semaphore is
                // always given back.
                if (isSuccess)
                    _semaphoreSlim.Release();
            }
        }
    }
}
