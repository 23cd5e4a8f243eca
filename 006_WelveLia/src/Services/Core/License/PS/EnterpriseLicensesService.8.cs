/*
 * Links the admin user to a free, active, non-concurrent enterprise admin license and records the
 * change. The method first picks a license and looks up the admin's existing license relationship.
 * It then either repoints that relationship and closes its latest activation record, or creates a
 * new relationship. In both cases it adds a new activation record, saves everything in one
 * SaveChangesAsync call and writes a security audit entry. None of these staged edits reach the
 * database before that save.
 */
using Microsoft.EntityFrameworkCore;
using static WelveLia.Common.Constants;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Identity;
using WelveLia.Models.Audit;
using WelveLia.Resources;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Operations;
using QLicenseCore;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace WelveLia.Services.Core.License.PS
{
    public partial class EnterpriseLicensesService : ILicensesService
    {
        public async Task<IOperationResult> IssueNewEnterpriseAdminSupportLicenseAsync()
        {
            ApplicationUser adminUser = await _usersService.GetAdminUser();

            // Local searches only licenses already tracked by the context, with no database query.
            // A license counts as free only when its relationship navigation is null.
            var validLicense = _context.UserLicenses.Local.FirstOrDefault(f =>
                f.LicenseType == PMLicenseTypes.EnterpriseAdmin
                && !f.IsConcurrent
                && f.EndDate > DateTime.UtcNow
                && f.LicenseStatus == LicenseStatus.Active
                && f.UserLicenseRelationships == null);

            // If no tracked license qualifies, the method returns a localized error before staging
            // any change.
            if (validLicense == null)
                return OperationResult.Error(new Exception(_localizer["NoValidLicensesForRelation"]));

            var previousAdminLicenseRelationship = await _context.UserLicenseRelationships.FirstOrDefaultAsync(
                f => f.UserId == adminUser.Id);

            if (previousAdminLicenseRelationship != null)
            {
                previousAdminLicenseRelationship.UserLicense = validLicense;

                _context.Update(previousAdminLicenseRelationship);

                // Picks the newest activation record for this admin and relationship license,
                // ordered by ActivationDate descending, so that record can be closed.
                var previousAdminRelationshipHistory =
                    await _context.UserLicenseActivationHistoryRecords
                        .Where(w => w.UserId == adminUser.Id &&
                                    w.UserLicenseId == previousAdminLicenseRelationship.UserLicenseId)
                        .OrderByDescending(o => o.ActivationDate)
                        .FirstOrDefaultAsync();

                // If no history exists, the relationship is still repointed and nothing is closed.
                if (previousAdminRelationshipHistory != null)
                {
                    previousAdminRelationshipHistory.EndDate = DateTime.UtcNow;

                    _context.Update(previousAdminRelationshipHistory);
                }
            }
            else
            {
                var newLicenseRelationship = new UserLicenseRelationship
                {
                    UserId = adminUser.Id,
                    UserLicense = validLicense

                };

                _context.Add(newLicenseRelationship);
            }

            // Added in both branches, so each reassignment opens a fresh activation record
            // starting now.
            var activationHistoryRecord = new UserLicenseActivationHistory
            {
                ActivationDate = DateTime.UtcNow,
                UserId = adminUser.Id,
                UserLicense = validLicense
            };

            _context.Add(activationHistoryRecord);

            // Failures from saving or from audit logging come back as an error result, not a
            // thrown exception. If auditing fails after the save, the data stays committed.
            try
            {
                await _context.SaveChangesAsync();

                await _securityAuditService.LogInfo(new SecurityLogArguments<Domain.Core.Audit.Enums.SecurityLoggableAction>()
                {
                    Action = Domain.Core.Audit.Enums.SecurityLoggableAction.UpdateUserLicenseInfo,
                    ActionResult = Domain.Core.Audit.Enums.AuditOperationResult.Success,
                    Resource = "User",
                    ResourceId = adminUser.Id,
                    Message =
                        $"{_localizer["LicenceId"]}: {validLicense.LicenseUID}",
                    Payload = new
                    {
                        UserName = adminUser.DisplayName
                    }
                });

                return OperationResult.Success();
            }
            catch (Exception exception)
            {
                return OperationResult.Error(exception);
            }
        }
    }
}
