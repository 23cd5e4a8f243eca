/*
 * Deletes a user account and the records tied to it: the license relationship, the newest
 * activation-history entry, login tokens, access-rule filters and favorite maps. The database work
 * runs inside an ambient TransactionScope that follows the awaits, so with an enlisting provider
 * it commits only when Complete is reached. Security audit entries are written inside that scope.
 * License telemetry is recorded only after the scope is disposed, so it runs only when nothing
 * above it threw.
 */
using System.Linq.Dynamic.Core;
using System.Transactions;
using IdGen;
using Mapster;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Services.Interfaces;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Licensing;
using WelveLia.Application.Handlers.Command.Elastic.Search.Delete;
using WelveLia.Application.Handlers.Command.Elastic.Search.Recreate;
using WelveLia.Application.Handlers.Command.Elastic.Search.Write;
using WelveLia.Application.Handlers.Command.Elastic.Search.WriteBulk;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Application.Interfaces.Core.Audit;
using WelveLia.Application.Interfaces.Core.Persistence;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Identity;
using WelveLia.Application.Interfaces.ProcessIntelligence;
using WelveLia.Application.Models.Core.Identity;
using WelveLia.Application.Models.Core.Licensing.Requests.Command;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Enums;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Models.Announcements;
using WelveLia.Models.Audit;
using WelveLia.Models.Core.Columns;
using WelveLia.Models.Core.Identity;
using WelveLia.Models.Core.Permissions;
using WelveLia.Models.Core.Security;
using WelveLia.Services.Interfaces.SystemContext;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using QLicenseCore.Engine.Protection.ActivationRequests.Network.OnlineActivation;
using QLicenseCore.Generator.Activations;
using QLicenseCore.Generator.License.Requests.Activations.Online;
using WelveLia.Domain.ProcessModeling.Entities.Map;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
    /// <summary>
    /// The access policy service is passed in on each call. An unknown id throws NotFoundException
    /// and the admin user name throws AccessValidationException, both before any transaction is
    /// opened.
    /// </summary>
    public async Task Delete(string id, IAccessPolicyService accessPolicyService, CancellationToken cancellationToken)
    {
        var user = await context.Users.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new NotFoundException(localizer["UserIsNotFound"]);

        if (user.UserName == ADMIN_USER_NAME)
            throw new AccessValidationException(localizer["DeletingAdminUserIsProhibited"]);

        // Kept outside the try block so the telemetry call after the scope can still describe the
        // license once its relationship row has been removed.
        UserLicense? licenseToDeactivate = null;
        // AsyncFlowOption.Enabled lets the ambient transaction carry across the awaits below;
        // without it the scope would not follow the method past its first asynchronous
        // continuation.
        var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

        try
        {
            var oldLicenseRelationship = await context.UserLicenseRelationships.Include(i => i.UserLicense)
                .FirstOrDefaultAsync(f => f.UserId == user.Id, cancellationToken);

            if (oldLicenseRelationship != null)
            {
                licenseToDeactivate = oldLicenseRelationship.UserLicense;

                // Only non-concurrent licenses are locked and audited as deactivated; concurrent
                // ones only lose their relationship row. The lock runs until one day from now,
                // e.g. a delete at 10:00 UTC locks the license until 10:00 UTC the next day.
                if (!oldLicenseRelationship.UserLicense.IsConcurrent)
                {
                    oldLicenseRelationship.UserLicense.Lock(dateTimeProvider.UtcNow.AddDays(1));
                    context.Update(oldLicenseRelationship.UserLicense);

                    await auditLogger.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
                    {
                        Action = SecurityLoggableAction.DeactivateLicense,
                        ActionResult = AuditOperationResult.Success,
                        Resource = nameof(User),
                        ResourceId = id,
                        Message = $"{localizer["LicenceId"]}: {oldLicenseRelationship.UserLicense.LicenseUID}",
                        Payload = new { user.UserName },
                    }, cancellationToken);
                }

                // Only the newest record by ActivationDate for this user and license gets an
                // EndDate; older records keep whatever end date they already have.
                var activationHistory = await context.UserLicenseActivationHistoryRecords
                    .Where(w => w.UserId == id && w.UserLicenseId == oldLicenseRelationship.UserLicenseId)
                    .OrderByDescending(o => o.ActivationDate)
                    .FirstOrDefaultAsync(cancellationToken);

                if (activationHistory != null)
                {
                    activationHistory.EndDate = dateTimeProvider.UtcNow;
                    context.Update(activationHistory);
                }

                context.Remove(oldLicenseRelationship);
            }

            // Tokens are flagged as blocked rather than deleted; they are tracked entities, so the
            // flag is written by the later SaveChangesAsync.
            var userTokens = await context.UserTokens.Where(x => x.UserId == id).ToArrayAsync(cancellationToken);
            foreach (var token in userTokens)
                token.IsBlocked = true;

            // Loads every access rule so the service can strip UserIds filters equal to this id;
            // the returned rules are marked for update only when it reports true.
            var accessRules = await context.AccessRules.ToArrayAsync(cancellationToken);
            var errorsNotFound = accessPolicyService.RemoveEqualFiltersByEntityId(accessRules, PolicyFilterType.UserIds,
                id, out var updated);
            if (errorsNotFound)
                context.AccessRules.UpdateRange(updated);

            // ExecuteDeleteAsync issues its DELETE immediately, without waiting for
            // SaveChangesAsync.
            await context.UserFavoriteMaps
                .Where(p => p.UserId == id)
                .ExecuteDeleteAsync(cancellationToken);

            // A failed Identity delete throws here, so Complete is never reached and the scope is
            // disposed without completing.
            var deleteResult = await userManager.DeleteAsync(user);
            if (!deleteResult.Succeeded)
                throw new InvalidOperationException(deleteResult.ToString());
            // Writes the tracked changes queued above: the license lock, history end date,
            // relationship removal, token blocks and rule updates.
            await context.SaveChangesAsync(cancellationToken);

            await auditLogger.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.DeleteUser,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(User),
                ResourceId = id,
                Payload = new { user.UserName },
            }, cancellationToken);

            // Complete is the last step, after the audit entry; an exception anywhere before it
            // leaves the transaction uncompleted when the scope is disposed.
            scope.Complete();
        }
        finally
        {
            scope.Dispose();
        }

        if (licenseToDeactivate != null)
        {
            // An id that is not a valid Guid makes Guid.Parse throw here, after the deletion has
            // already been committed.
            await userTelemetryRecorder.Record(Guid.Parse(@id),
                new LicenseDescriptor(licenseToDeactivate.LicenseUID, licenseToDeactivate.LicenseType,
                    licenseToDeactivate.IsConcurrent),
                new LicenseEventDetails(LicenseEventOperation.Deactivate, LicenseEventMethod.Automatic),
                cancellationToken);
        }
    }
}
