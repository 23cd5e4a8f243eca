/*
 * Chooses a licence for a user from the allocation rules that include them, finds a user's current
 * licence link, checks expiry and status, lists activation history, checks admin licences and
 * sends licence-expiry notices. GetAvailableLicenseWithSameRule ranks rules and licences in the
 * same order (Enterprise, Personal, Professional, Robot) and returns the first licence that passes
 * validation, paired with a rule that allows its type. CheckUserLicensesExperation finds
 * relationships whose licence ends in one month, 14 days or one day. For each affected user it
 * stores a notification and pushes it over SignalR. All methods share _dbcontext and the injected
 * services.
 */
using Mapster;
using NReco.Csv;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Notifications;
using NotificationType = WelveLia.Domain.Common.Enums.NotificationType;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using QLicenseCore;
using LicenseType = QLicenseCore.PMLicenseTypes;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Helpers;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Identity;
using WelveLia.ViewModels;
using WelveLia.ViewModels.License;


namespace WelveLia.Services.Core.License.PS
{
    public partial class EnterpriseLicensesService : ILicensesService
    {
        /// <summary>
        /// Returns null when no rule includes the user, when no fetched licence maps to a type that
        /// some rule allows, or when no such licence passes both ValidateUserLicense and
        /// CheckRobotLicenseHash.
        /// </summary>
        private async Task<(Domain.Core.Licensing.Entity.UserLicense License, Domain.Core.Licensing.Entity.LicenseAllocationRule Rule)?> GetAvailableLicenseWithSameRule(string userId, CancellationToken cancellationToken)
        {
            var rules = await _accessPolicyService.GetRulesWhichIncludeUser<Domain.Core.Licensing.Entity.LicenseAllocationRule>(userId, cancellationToken);

            if (rules.IsEmpty()) return null;
            
            // Sorting booleans in descending order puts true first, so rules with the Enterprise
            // flag lead, ties are broken by Personal, then Professional, then Robot; a
            // Personal|Robot rule sorts after any Enterprise rule but before a Professional-only
            // rule.
            var sortedRules = rules
                .OrderByDescending(p => p.LicenseTypes.HasFlag(LicenseAllocationRuleLicenseTypes.Enterprise))
                .ThenByDescending(p => p.LicenseTypes.HasFlag(LicenseAllocationRuleLicenseTypes.Personal))
                .ThenByDescending(p => p.LicenseTypes.HasFlag(LicenseAllocationRuleLicenseTypes.Professional))
                .ThenByDescending(p => p.LicenseTypes.HasFlag(LicenseAllocationRuleLicenseTypes.Robot))
                .ToArray();
            
            // These are distinct flag combinations; a licence is kept below if any one combination
            // contains its mapped type.
            var allowedLicenseTypes = rules
                .Select(p => p.LicenseTypes)
                .Distinct()
                .ToArray();

            // The filtered licences are loaded into memory because the mapping and ordering below
            // run on the client.
            var fetchedLicenses = await _dbcontext.UserLicenses
                .Where(ValidLicensePredicate)
                .ToArrayAsync(cancellationToken);

            // Maps each licence type to a single rule flag (Observer to Personal, Performer to
            // Professional, Robot to Robot, ProcessArchitect to Enterprise) and drops other types.
            // The equality ordering then puts Enterprise licences first, then Personal,
            // Professional and Robot, keeping fetch order within a type.
            var orderedLicenses = fetchedLicenses
                .Select<UserLicense, (LicenseAllocationRuleLicenseTypes? mappedType, UserLicense license)>(p =>
                    p.LicenseType switch
                    {
                        LicenseType.Observer => (LicenseAllocationRuleLicenseTypes.Personal, p),
                        LicenseType.Performer => (LicenseAllocationRuleLicenseTypes.Professional, p),
                        LicenseType.Robot => (LicenseAllocationRuleLicenseTypes.Robot, p),
                        LicenseType.ProcessArchitect => (LicenseAllocationRuleLicenseTypes.Enterprise, p),
                        _ => (null, p) // Unknown or unmapped license types
                    })
                .Where(p => p.mappedType.HasValue)
                .Where(license => allowedLicenseTypes.Any(type => type.HasFlag(license.mappedType!.Value)))
                .Select(p => (LicenseType: p.mappedType!.Value, License: p.license))
                .OrderByDescending(p => p.LicenseType == LicenseAllocationRuleLicenseTypes.Enterprise)
                .ThenByDescending(p => p.LicenseType == LicenseAllocationRuleLicenseTypes.Personal)
                .ThenByDescending(p => p.LicenseType == LicenseAllocationRuleLicenseTypes.Professional)
                .ThenByDescending(p => p.LicenseType == LicenseAllocationRuleLicenseTypes.Robot)
                .ToArray();

            if (orderedLicenses.IsEmpty()) return null;

            // Licences are validated one at a time in rank order, so licences after the first
            // valid one are never checked.
            foreach (var (allowedType, license) in orderedLicenses)
            {
                if (ValidateUserLicense(license.LicenseFile).Status == LicenseStatus.Valid && CheckRobotLicenseHash(license))
                {
                    // Every allowedType reaching here passed the allowedLicenseTypes filter, so at
                    // least one rule carries its flag; this loop therefore returns the
                    // highest-ranked such rule as soon as a licence validates.
                    foreach (var rule in sortedRules.Where(rule => rule.LicenseTypes.HasFlag(allowedType)))
                    {
                        return (license, rule);
                    }
                }
            }            
            
            return null;
        }

        private async Task<Domain.Core.Licensing.Entity.UserLicenseRelationship?> TryGetLicenseRelationWithLicenseByUserId(string userId, CancellationToken cancellationToken)
        {
            // Unblocked licences (BlockedUntil null) sort first, then the latest EndDate, so the
            // user's unblocked licence that ends last is returned, or null if the user has none.
            var userLicenseRelationship = await _dbcontext.UserLicenseRelationships
               .Include(i => i.UserLicense)
                           .OrderByDescending(p => p.UserLicense.BlockedUntil == null)
                           .ThenByDescending(p => p.UserLicense.EndDate)
               .FirstOrDefaultAsync(f => f.UserId == userId, cancellationToken);
            
            return userLicenseRelationship;
        }

        /// <summary>
        /// A licence ending exactly now still passes, since only a positive CompareTo result fails;
        /// the stored status must also be Valid.
        /// </summary>
        private static bool IsNotExpiredAndValid(Domain.Core.Licensing.Entity.UserLicense userLicense)
        {
            if (DateTime.Now.CompareTo(userLicense.EndDate) > 0)
            {
                return false;
            }

            if (userLicense.LicenseStatus is not LicenseStatus.Valid)
            {
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Loads all users and every activation record, newest first, and joins them in memory; a
        /// record whose user is not found gets the fixed fallback text as its name. DeactivateDate
        /// comes from the record's EndDate, while EndLicenseDate comes from the licence's.
        /// </summary>
        public async Task<List<LicenseActivationHistoryDetailed>> GetUserLicenseActivationHistoryRecords(string userId)
        {
            var users = await usersService.GetAllUsers.ToArrayAsync();
            var q = await _dbcontext.UserLicenseActivationHistoryRecords
                .Include(a => a.UserLicense)
                .OrderByDescending(x => x.ActivationDate)
                .ToListAsync();

            return q.Select(b => new LicenseActivationHistoryDetailed()
            {
                Id = b.Id, 
                LicenseId = b.UserLicenseId, 
                TargetName = users.FirstOrDefault(x => x.Id == b.UserId)?.DisplayName ?? "Пользователь удалён", 
                ActivationDate = b.ActivationDate,
                EndLicenseDate = b.UserLicense.EndDate,
                DeactivateDate = b.EndDate,
                LicenseType = b.UserLicense.LicenseType.GetEnumDescriptionOrName()
            }).ToList();
        }

        public async Task<bool> CheckLicensesForAdminGroup()
        {
            var result = false;
            // Because || short-circuits, once one admin's check returns true,
            // CheckUserLicenseAsync is not called for the remaining admins.
            foreach (var userId in await usersService.GetUserIdsInRole("Admin"))
            {
                result = result || await CheckUserLicenseAsync(userId.ToString());
            }
            return result;
        }

        public async Task<bool> CheckUserLicensesExperation()
        {          
            // The three target days are truncated to dates; for example, with UtcNow on 10 March
            // they are 10 April, 24 March and 11 March, and only a licence whose EndDate falls on
            // one of those exact days matches.
            var deadline = new List<DateTime>
            {
                _dateTimeProvider.UtcNow.AddMonths(1).Date,
                _dateTimeProvider.UtcNow.AddDays(14).Date,
                _dateTimeProvider.UtcNow.AddDays(1).Date
            };

            var expiredUserLicenseRelationships = await _dbcontext.UserLicenseRelationships
                .Include(x => x.UserLicense)
                .Where(w => deadline.Contains(w.UserLicense.EndDate.Date))
                .ToListAsync();
            
            if (expiredUserLicenseRelationships.Count > 0)
            {
                // Each UserId is parsed as a Guid, so a value that is not a Guid throws; a user
                // with several matching relationships appears once per relationship.
                var users = expiredUserLicenseRelationships.Select(x => new Guid(x.UserId)).ToList();
                // The sender is the user whose DisplayName is "admin", and its Id becomes the
                // stored FromUserId.
                var user = await _dbcontext.Users.FirstOrDefaultAsync(x => x.DisplayName == "admin");

                foreach (var u in users)
                {
                    // The user's first matching relationship supplies the end date in the message
                    // text.
                    var el = expiredUserLicenseRelationships.Where(x => x.UserId == u.ToString()).First();
                    var notificationEntity = new Notification
                    {
                        Description = _localizer["LicenseValidUntil"] + "\r\n" + el.UserLicense.EndDate.ToString() + "\r\n\n" + _localizer["СontactAdministrator"],
                        FromUserId = new Guid(user.Id),
                        Identificator = Guid.Empty,
                        IdentificatorValue = 0,
                        Date = _dateTimeProvider.UtcNow,
                        ToUsers = new List<Guid> { u },
                        Type = NotificationType.Information,
                        ReadBy = new List<Guid>()
                    };

                    // Saving before the view model is built lets notification.Entity carry the Id
                    // assigned on save.
                    var notification = await _dbcontext.Notifications.AddAsync(notificationEntity);
                    await _dbcontext.SaveChangesAsync();


                    // The stored notification targets only u, but the pushed model lists every
                    // user from this run in ToUserIds and uses Guid.Empty as its sender.
                    var n = new NotificationViewModel
                    {
                        Id = notification.Entity.Id,
                        Date = notification.Entity.Date,
                        Description = notification.Entity.Description,
                        FromUserId = Guid.Empty,
                        Identificator = notification.Entity.Identificator,
                        IdentificatorValue = notification.Entity.IdentificatorValue,
                        Type = notification.Entity.Type,
                        IsRead = false,
                        Title = _localizer["LicenseExpires"].ToString(),
                        FromUser = "admin",
                        ToUserIds = users,
                    };
                    // Both cases set the same title the initializer already set.
                    switch (notification.Entity.Type)
                    {
                        case NotificationType.NoEvent:
                            n.Title = _localizer["LicenseExpires"].ToString();
                            break;
                        case NotificationType.Information:
                            n.Title = _localizer["LicenseExpires"].ToString();
                            break;
                    }

                 
                    await _signalR.NewNotification(n);
                }
            }

            // The method returns false whether or not any notices were sent.
            return false;
        }
    }
}
