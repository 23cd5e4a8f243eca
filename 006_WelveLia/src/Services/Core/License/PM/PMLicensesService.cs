/*
 * Reads process mining licenses from the main database to report usage per license type, list each
 * license, count active ones and parse license strings. The list pairs active licenses, in id
 * order, with the names of the newest business processes from a separate AI database, fetched only
 * when the process mining feature flag is enabled. A missing process table yields no names instead
 * of an error. Every time comparison uses the injected UTC clock.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.DTOs.Core.Licenses;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Enums;
using WelveLia.Helpers;
using WelveLia.Infrastructure.FeatureFlags;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.ViewModels;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using PSLicense = QLicenseCore.Entities.Impl.PSUserLicense;
using TMLicense = QLicenseCore.Entities.Impl.TMUserLicense;
using PMLicense = QLicenseCore.Entities.Impl.PMUserLicense;

namespace WelveLia.Services.Core.License.PM
{
    public class PMLicensesService : IPMLicensesService
    {
        private readonly PSDatabaseContext _db;
        private readonly ILogger<PMLicensesService> _logger;


        private byte[] pmPublicKey;
        private byte[] psPublicKey;
        private byte[] tmPublicKey;
        private readonly IDateTimeProvider _timeProvider;
        private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
        private readonly ILicenseConfigProvider _licenseConfigProvider;
        private readonly AiDbContext _aiDb;
        private readonly IFeatureFlagState _featureFlagState;

        public PMLicensesService(PSDatabaseContext db, IDateTimeProvider timeProvider, 
            IStringLocalizer<SharedResource> sharedLocalizer, ILicenseConfigProvider licenseConfigProvider,
            AiDbContext aiDb, IFeatureFlagState featureFlagState, ILogger<PMLicensesService> logger)
        {
            _db = db;
            _timeProvider = timeProvider;
            _sharedLocalizer = sharedLocalizer;
            _licenseConfigProvider = licenseConfigProvider;
            _aiDb = aiDb;
            _featureFlagState = featureFlagState;
            _logger = logger;
        }

        public async Task<List<LicenseUsageViewModel>> GetProcessMiningLicenseUsageByTypes()
        {
            var result = new List<LicenseUsageViewModel>();
            var now = _timeProvider.UtcNow;

            // Only licenses whose date window contains the current moment are loaded, with both
            // ends of the window inclusive.
            var licenses = await _db.ProcessMiningLicenses.AsNoTracking()
                .Where(w => w.StartDate <= now && w.EndDate >= now)
                .ToArrayAsync();

            var groupByTypes = licenses.GroupBy(g => g.LicenseType);


            foreach (var license in groupByTypes)
            {
                // Both the start and end date reported for a type are the latest values within
                // that group.
                var startDate = license.Max(m => m.StartDate);
                var endDate = license.Max(m => m.EndDate);
                // A license counts as blocked while BlockedUntil is the current moment or later;
                // TotalCount uses IsActive, which can count differently from this blocked count
                // and from the date filter above.
                var blockedLicensesCount = license.Count(c => c.BlockedUntil != null && c.BlockedUntil >= now);
                result.Add(new LicenseUsageViewModel
                {
                    Type = NamingHelper.GetEnumDescriptionOrName(license.Key),
                    StartDate = startDate,
                    EndDate = endDate,
                    BlockedLicensesCount = blockedLicensesCount,
                    TotalCount = license.Count(license => license.IsActive(now))
                });
            }

            // Guarantees a row for ByCountProcessingExecution, with default counts and dates, even
            // when no license of that type is in its window; the match is made on the display
            // string, not the enum value.
            if (!result.Any(a =>
                    a.Type == NamingHelper.GetEnumDescriptionOrName(PMLicenseTypes.ByCountProcessingExecution)))
            {
                result.Add(new LicenseUsageViewModel()
                {
                    Type = NamingHelper.GetEnumDescriptionOrName(PMLicenseTypes.ByCountProcessingExecution)
                });
            }


            return result;
        }

        public async Task<IReadOnlyList<ProcessMiningLicenseDto>> GetLicensesAsync(CancellationToken cancellationToken)
        {
            var now = _timeProvider.UtcNow;
            // All licenses are loaded, inactive ones included, and ordered by id so that project
            // names are handed out in a stable order.
            var licenses = await _db.ProcessMiningLicenses.AsNoTracking()
                .OrderBy(license => license.Id)
                .ToArrayAsync(cancellationToken);
            var activeLicensesCount = licenses.Count(license => license.IsActive(now));
            // Exactly as many names are requested as there are active licenses, so at most one
            // project goes to each active license.
            var projectNames = await GetAvailableProjectNamesAsync(activeLicensesCount, cancellationToken);
            var result = new List<ProcessMiningLicenseDto>(licenses.Length);
            var assignedProjectIndex = 0;

            foreach (var license in licenses)
            {
                var isActive = license.IsActive(now);
                // Example: licenses 1 (active), 2 (inactive) and 3 (active) with names P1 and P2
                // give 1 → P1, 2 → null, 3 → P2; if only P1 came back, license 3 would get null.
                var assignedProject = isActive && assignedProjectIndex < projectNames.Count
                    ? projectNames[assignedProjectIndex++]
                    : null;

                result.Add(new ProcessMiningLicenseDto(
                    license.Id,
                    license.LicenseUID,
                    NamingHelper.GetEnumDescriptionOrName(license.LicenseType),
                    license.StartDate,
                    license.EndDate,
                    license.CreatedOn,
                    license.LicenseStatus,
                    isActive,
                    assignedProject));
            }

            return result;
        }

        private async Task<IReadOnlyList<string>> GetAvailableProjectNamesAsync(
            int activeLicensesCount,
            CancellationToken cancellationToken)
        {
            // Skips the AI database entirely when no license is active or the process mining
            // feature is not enabled.
            if (activeLicensesCount == 0 || !_featureFlagState.GetEnabledFeatures().Contains("process_mining_module"))
                return Array.Empty<string>();

            try
            {
                // Newest processes come first, and Id breaks ties between processes with equal
                // creation times so the assignment does not vary between calls.
                var projectNames = await _aiDb.BusinessProcesses.AsNoTracking()
                    .OrderByDescending(process => process.CreatedAt)
                    .ThenBy(process => process.Id)
                    .Take(activeLicensesCount)
                    .Select(process => process.Name)
                    .ToArrayAsync(cancellationToken);

                return projectNames;
            }
            catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.UndefinedTable)
            {
                // Only the undefined-table error is swallowed, so licenses are still listed,
                // without project names, when the process table does not exist; every other
                // database error propagates to the caller.
                _logger.LogWarning(exception, "Таблица процессов Аналитика процессов недоступна, проекты в списке лицензий не показаны");
                return Array.Empty<string>();
            }
        }

        public Task<int> CountActiveAsync(CancellationToken cancellationToken)
        {
            var now = _timeProvider.UtcNow;
            // Counting happens in the database through the ActiveAt expression, so no license rows
            // are loaded into memory.
            return _db.ProcessMiningLicenses.CountAsync(ProcessMiningLicense.ActiveAt(now), cancellationToken);
        }

        public virtual LicenseInfo ValidateUserLicenseProcessMining(string license, ProductType productType)
        {

            var config = _licenseConfigProvider.GetLicenseConfig();

            // An empty license string or missing configuration returns null without calling the
            // parser.
            if (string.IsNullOrEmpty(license) || config is null)
                return default;

            // Maps each license entity type to the public key field held for it; the map is passed
            // with the configured license UID to the parser.
            var licenseEntitiesDictionary = new Dictionary<Type, byte[]>
            {
                { typeof(PSLicense), psPublicKey },
                { typeof(TMLicense), tmPublicKey },
                { typeof(PMLicense), pmPublicKey }
            };

            var tmLicense = LicenseHandler.ParseLicenseFromBASE64String(licenseEntitiesDictionary, license, config.LicenseUID, _sharedLocalizer);
            return tmLicense;
        }
    }
}
