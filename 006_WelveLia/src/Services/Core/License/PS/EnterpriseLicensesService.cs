/*
 * Manages user licences stored in the database: it finds licences that can be handed out, checks
 * licence files, reports usage per type, swaps a user's licence when its status has gone bad, and
 * takes concurrent or chosen users' licences back. A licence is found in two stages.
 * ValidLicensePredicate is applied in the database, then each licence file is parsed and
 * hash-checked in memory. Every path that changes data loads the user-to-licence relationships,
 * records telemetry for each one, and then removes or updates them with a single SaveChangesAsync
 * call. All members share one PSDatabaseContext, so their changes go through the same change
 * tracker.
 */
using WelveLia.Shared.Operations;
using WelveLia.ViewModels.User;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Helpers;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Resources.FileResources;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels;
using QLicenseCore;
using QLicenseCore.Entities.Impl;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService : ILicensesService
{
    #region Fields

    private PSDatabaseContext _db;
    private IUsersService _usersService;
    private ISecurityAuditService _securityAuditService;
    private UserManager<ApplicationUser> _userManager;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private SignalRService _signalRService;
    private readonly IDateTimeProvider _timeProvider;
    private readonly IAccessPolicyService _accessPolicyService;
    private readonly ILicenseConfigProvider _licenseConfigProvider;
    private readonly ILicenseTelemetryRecorder licenseTelemetryRecorder;
    private readonly Microsoft.Extensions.Logging.ILogger<ILicensesService> logger;

    /// <summary>
    /// Each public key is read from resources once per instance. ValidateUserLicense pairs each key
    /// with the licence class it verifies.
    /// </summary>
    private readonly byte[] pmPublicKey = FileResources.PMPublicKey;
    private readonly byte[] psPublicKey = FileResources.PSPublicKey;
    private readonly byte[] tmPublicKey = FileResources.TMPublicKey;
    /// <summary>
    /// Static with a count of one, so across every instance of the service in the process it admits
    /// only one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Kept as an expression tree rather than a delegate so that Entity Framework can translate it
    /// into the query's WHERE clause.
    /// </summary>
    private static readonly Expression<Func<UserLicense, bool>> ValidLicensePredicate;
    /// <summary>
    /// Holds every value of PMLicenseTypes. GetLicenseUsageByTypes uses it as a Contains filter in
    /// the database query.
    /// </summary>
    private static readonly List<PMLicenseTypes> SystemLicenses;

    // The names the other pieces give the same services.
    private PSDatabaseContext tav => _db;
    private PSDatabaseContext _DbContext => _db;
    private PSDatabaseContext _dbcontext => _db;
    private PSDatabaseContext _dbContext => _db;
    private PSDatabaseContext _context => _db;
    private PSDatabaseContext context => _db;
    private PSDatabaseContext dbContext => _db;
    /// <summary>
    /// These aliases hold no state of their own. Each one reads the field that the constructor
    /// assigns.
    /// </summary>
    private IStringLocalizer<SharedResource> tba => _localizer;
    private IStringLocalizer<SharedResource> localizer => _localizer;
    private IDateTimeProvider _cs => _timeProvider;
    private IDateTimeProvider _dateTimeProvider => _timeProvider;
    private IDateTimeProvider timeProvider => _timeProvider;
    private IUsersService usersService => _usersService;
    private IUsersService _as => _usersService;
    private SignalRService _signalR => _signalRService;
    private ISecurityAuditService securityAuditService => _securityAuditService;
    private ISecurityAuditService _staas => _securityAuditService;
    private ILicenseTelemetryRecorder appTelemetryService => licenseTelemetryRecorder;
    private ILicenseTelemetryRecorder _licenseEventTelemetry => licenseTelemetryRecorder;

    #endregion

    #region Constructors

    static EnterpriseLicensesService()
    {
        // In force now, not blocked, and with a good status. The licence file itself is checked
        // afterwards in memory (ValidateUserLicense).
        ValidLicensePredicate = p => p.StartDate <= DateTime.UtcNow && p.EndDate >= DateTime.UtcNow
            && (p.BlockedUntil == null || p.BlockedUntil < DateTime.UtcNow)
            && (p.LicenseStatus == LicenseStatus.Ok || p.LicenseStatus == LicenseStatus.Valid || p.LicenseStatus == LicenseStatus.Active);
        // Filled once per process, so enum values that exist at type load are the only ones
        // counted.
        SystemLicenses = Enum.GetValues<PMLicenseTypes>().ToList();
    }
  
    public EnterpriseLicensesService(
        PSDatabaseContext db,
        IUsersService usersService,
        ISecurityAuditService securityAuditService,
        UserManager<ApplicationUser> userManager,
        IStringLocalizer<SharedResource> sharedLocalizer,
        IStringLocalizer<SharedResource> localizer,
        SignalRService signalRService,
        IDateTimeProvider timeProvider,
        IAccessPolicyService accessPolicyService,
        ILicenseConfigProvider licenseConfigProvider,
        ILicenseTelemetryRecorder licenseTelemetryRecorder,
        Microsoft.Extensions.Logging.ILogger<ILicensesService> logger)
    {
        _db = db;
        _usersService = usersService;
        _securityAuditService = securityAuditService;
        _userManager = userManager;
        _sharedLocalizer = sharedLocalizer;
        _localizer = localizer;
        _signalRService = signalRService;
        _timeProvider = timeProvider;
        _accessPolicyService = accessPolicyService;
        _licenseConfigProvider = licenseConfigProvider;
        this.licenseTelemetryRecorder = licenseTelemetryRecorder;
        this.logger = logger;
    }

    #endregion


    #region Methods

    public async Task<IReadOnlyCollection<UserLicense>> GetFreeUserStandardLicensesByTypeAsync(PMLicenseTypes type)
    {
        // The predicate and the type filter run in SQL. The rows are detached (AsNoTracking), so
        // later edits to them are not saved unless they are attached again.
        var licenses = await _db.UserLicenses.Where(ValidLicensePredicate)
            .Where(p => p.LicenseType == type && p.IsConcurrent == false)
            .AsNoTracking().ToArrayAsync();

        // The licence-file check runs in memory, because parsing and signature checks cannot be
        // translated to SQL.
        return FilterHashValidLicenses(licenses);
    }

    public async Task<bool> HasAdminAnyProLicense(CancellationToken cancellationToken = default)
    {
        // If no admin user is found, the method returns false without querying licences.
        var adminUser = await _usersService.GetAdminUser();
        if (adminUser == null) return false;

        // The same predicate is applied to the navigated UserLicense, so an admin whose only
        // licence is blocked or expired gets false.
        return await _db.UserLicenseRelationships.Where(p => p.UserId == adminUser.Id).Select(p => p.UserLicense)
            .AnyAsync(ValidLicensePredicate, cancellationToken);
    }

    private IReadOnlyCollection<UserLicense> FilterHashValidLicenses(IReadOnlyCollection<UserLicense> licenses)
    {
        // A licence survives only if its file parses with status Ok and it also passes
        // CheckRobotLicenseHash. The database states Valid and Active are therefore not enough on
        // their own here.
        return licenses.Where(p => ValidateUserLicense(p.LicenseFile).Status == LicenseStatus.Ok)
            .Where(CheckRobotLicenseHash).ToArray();
    }

    public async Task<UserLicense> GetFreeUserStandardLicenseAsync(PMLicenseTypes type,
        IEnumerable<int> skippedIds = null)
    {
        var freeStandardLicenses = await GetFreeUserStandardLicensesByTypeAsync(type);
        IReadOnlyCollection<UserLicense> licenses = freeStandardLicenses;
        
        if (skippedIds is not null)
        {
            // Skipped IDs are removed in memory after the database query. For example, three
            // candidates with IDs 4, 7 and 9 and skippedIds {7} leave 4 and 9.
            licenses = licenses.Where(x => !skippedIds.Contains(x.Id)).ToList();
        }

        // The key is a bool, and true sorts above false. Every candidate already has the requested
        // type, so the key is the same for all of them and the first in query order wins. An empty
        // list gives null.
        return licenses.MaxBy(o => o.LicenseType == PMLicenseTypes.Professional);
    }

    public virtual LicenseInfo ValidateUserLicense(string license)
    {
        var licConfig = _licenseConfigProvider.GetLicenseConfig();

        // An empty licence string or a missing config gives the default LicenseInfo, with no
        // parsing attempted.
        if (string.IsNullOrEmpty(license) || licConfig == null)
        {
            return default;
        }

        // Each licence class is verified with its own public key. The parser is given all three
        // and chooses by the type it reads from the file.
        var licenseKeys = new Dictionary<System.Type, byte[]>()
        {
            { typeof(PSUserLicense), psPublicKey },
            { typeof(TMUserLicense), tmPublicKey },
            { typeof(PMUserLicense), pmPublicKey }
        };

        // The config's LicenseUID is passed so that the parsed file can be matched against this
        // installation's identifier.
        return QLicenseCore.LicenseHandler.ParseLicenseFromBASE64String(licenseKeys,
            license, licConfig.LicenseUID, _sharedLocalizer);
    }

    public async Task<List<LicenseUsageViewModel>> GetLicenseUsageByTypes()
    {
        var result = new List<LicenseUsageViewModel>();
        var now = _timeProvider.UtcNow;
        // The date window uses the injected clock, and holders are included so that counting can
        // be done in memory.
        var dbApplications = await _db.UserLicenses
            .Where(w => w.StartDate <= now && w.EndDate >= now && SystemLicenses.Contains(w.LicenseType))
            .Include(i => i.UserLicenseRelationships).AsNoTracking().ToArrayAsync();

        // Concurrent and non-concurrent licences of one type form separate groups, and so produce
        // separate rows.
        foreach (var g in dbApplications.GroupBy(g => (g.LicenseType, g.IsConcurrent)))
        {
            // Both dates are the latest in the group, so the row shows the newest start and the
            // furthest end.
            var startDate = g.Max(m => m.StartDate);
            var endDate = g.Max(m => m.EndDate);
            // Take a group of three licences: one has a holder, one has no holder but is blocked
            // until tomorrow, and one has neither. This gives Free 1, Used 1, Blocked 1 and Total
            // 3. A licence that is both held and blocked is counted in Used and in Blocked.
            var totalFreeLicenses = g.Count(c =>
                (c.UserLicenseRelationships == null || c.UserLicenseRelationships.Count == 0) &&
                (c.BlockedUntil == null ||
                c.BlockedUntil < now));
            var totalUsedLicenses =
                g.Count(c => c.UserLicenseRelationships != null && c.UserLicenseRelationships.Count > 0);

            var totalBlockedLicenses = g.Count(c => c.BlockedUntil != null && c.BlockedUntil >= now);

            result.Add(new LicenseUsageViewModel()
            {
                Type = g.Key.Item1.GetEnumDescriptionOrName(),
                StartDate = startDate,
                EndDate = endDate,
                FreeLicensesCount = totalFreeLicenses,
                UsedLicensesCount = totalUsedLicenses,
                BlockedLicensesCount = totalBlockedLicenses,
                TotalCount = g.Count(),
                IsConcurrent = g.Key.IsConcurrent
            });
        }

        // If no Standard row exists, a zero-count placeholder is added, so Standard always appears
        // in the result.
        if (!result.Any(a => a.Type == PMLicenseTypes.Standard.GetEnumDescriptionOrName()))
        {
            result.Add(new LicenseUsageViewModel()
            {
                Type = PMLicenseTypes.Standard.GetEnumDescriptionOrName()
            });
        }

        return result;
    }

    public async Task<bool> CheckUserLicenseAsync(string userId)
    {
        // Only the first relationship found for the user is checked.
        var userLicenseRelationship = await _db.UserLicenseRelationships.Include(i => i.UserLicense)
            .FirstOrDefaultAsync(f => f.UserId == userId);
        // The end date is compared with DateTime.Now rather than the injected clock. A missing
        // relationship or an ended licence returns false without any change.
        if (userLicenseRelationship == null || DateTime.Now.CompareTo(userLicenseRelationship.UserLicense.EndDate) > 0)
        {
            return false;
        }

        // Only status Ok keeps the current licence. Valid and Active, though accepted by
        // ValidLicensePredicate, lead to a swap here.
        if (userLicenseRelationship.UserLicense.LicenseStatus != LicenseStatus.Ok)
        {
            // The replacement must have the same type as the old licence.
            var newLicense = await GetFreeUserStandardLicenseAsync(userLicenseRelationship.UserLicense.LicenseType);

            if (newLicense == null)
            {
                return false;
            }

            var oldLicenseId = userLicenseRelationship.UserLicenseId;
            // The existing relationship row is pointed at the new licence instead of being deleted
            // and re-created.
            userLicenseRelationship.UserLicenseId = newLicense.Id;

            _db.Update(userLicenseRelationship);


            // The newest history record for the old licence is closed by setting its end date to
            // now.
            var oldActivationHistory = await _db.UserLicenseActivationHistoryRecords
                .Where(w => w.UserId == userId && w.UserLicenseId == oldLicenseId)
                .OrderByDescending(o => o.ActivationDate).FirstOrDefaultAsync();
            if (oldActivationHistory != null)
            {
                oldActivationHistory.EndDate = _timeProvider.UtcNow;
                _db.Update(oldActivationHistory);
            }

            // A new history record opens for the replacement with the same timestamp source, so
            // the two periods meet.
            _db.UserLicenseActivationHistoryRecords.Add(new UserLicenseActivationHistory()
            {
                ActivationDate = _timeProvider.UtcNow,
                UserId = userId,
                UserLicenseId = newLicense.Id
            });

            // The relationship update, the closed record and the new record are saved together in
            // one call.
            await _db.SaveChangesAsync();
            return true;
        }

        return true;
    }

    private static IQueryable<UserLicense> GenerateActiveLicensesQuery(PSDatabaseContext db,
        IDateTimeProvider timeProvider)
    {
        // The clock is read inside the expression, so its value is taken when the query runs, not
        // when it is built.
        return db.UserLicenses.Where(w => w.StartDate <= timeProvider.UtcNow && w.EndDate >= timeProvider.UtcNow);
    }

    public async Task CollectAllConcurrentLicenses()
    {
        var allUserLicenseRelationships = await _db.UserLicenseRelationships.Include(i => i.UserLicense)
            .Where(p => p.UserLicense.IsConcurrent)
            .ToArrayAsync();

        // With nothing to collect, the method returns before any telemetry or save.
        if (allUserLicenseRelationships.IsEmpty())
        {
            return;
        }

        foreach (var license in allUserLicenseRelationships)
        {
            // Guid.Parse throws on a user ID that is not a GUID. That stops the loop before
            // RemoveRange, so nothing is removed.
            await licenseTelemetryRecorder.Record(
                    userId: Guid.Parse(license.UserId),
                    license: new(LicenseUid: license.UserLicense.LicenseUID,
                        LicenseType: license.UserLicense.LicenseType,
                        IsConcurrent: license.UserLicense.IsConcurrent),
                    details: new LicenseEventDetails(
                        Operation: LicenseEventOperation.Removed,
                        Method: LicenseEventMethod.Automatic))
                ;
            logger.LogWarning(
                "[Collect all concurrent licenses] [{Date}] Concurrent license was collected for user {UserId}. Caller: Starting Host",
                DateTime.UtcNow, license.UserId);
        }

        // The cast selects the RemoveRange overload for a sequence of entities, so all
        // relationships are deleted in the single save that follows.
        _db.RemoveRange((IEnumerable<object>)allUserLicenseRelationships);
        await _db.SaveChangesAsync();
    }


    /// <summary>
    /// These members adapt the interface's names to the implementation methods. GetUserLicenseInfos
    /// passes its two collections in the reverse order.
    /// </summary>
    public Task CheckOrAllocate(string userId, CancellationToken cancellationToken = default) =>
        AllocateNewLicenseByUserId(userId, cancellationToken);

    public Task LicenseAllocationToUsersList(List<string> usersId, PMLicenseTypes licType) =>
        ReplaceUsersLicensesByTypeAsync(usersId, licType);

    public Task<IOperationResult> SetAdminLicense() => IssueNewEnterpriseAdminSupportLicenseAsync();

    public Task<Dictionary<string, LicenseInfoLiteDto>> GetUserLicenseInfos(IReadOnlyCollection<string> userIds,
        IReadOnlyCollection<PMLicenseTypes> allowedLicenseTypes, CancellationToken cancellationToken = default) =>
        GetUserIdsLiteActiveLicenseDictionaryAsync(allowedLicenseTypes, userIds, cancellationToken);

    /// <summary>
    /// Each user ID is checked once because of Distinct. Each check saves its own changes, so a
    /// failure part way through keeps the earlier swaps.
    /// </summary>
    public async Task CheckUserLicensesValidity()
    {
        // Each holder's licence is checked again; one whose status went bad is swapped for a free one.
        foreach (var userId in await _db.UserLicenseRelationships.Select(p => p.UserId).Distinct().ToArrayAsync())
            await CheckUserLicenseAsync(userId);
    }

    public async Task<List<UserWithLicenseViewModel>> GetLicenseDetails(CancellationToken cancellationToken)
    {
        // One entry per user holding a licence that is in force.
        var count = await GenerateActiveLicensesQuery(_db, _timeProvider)
            .SelectMany(p => p.UserLicenseRelationships).CountAsync(cancellationToken);
        // Each entry is a new, empty view model, and the number of entries equals the number of
        // relationships counted.
        return Enumerable.Range(0, count).Select(_ => new UserWithLicenseViewModel()).ToList();
    }

    public async Task CollectIfConcurrent(string userId, string source, CancellationToken cancellationToken = default)
    {
        // As CollectAllConcurrentLicenses, for one user: the user's concurrent licences go back to the pool.
        var relationships = await _db.UserLicenseRelationships.Include(i => i.UserLicense)
            .Where(p => p.UserId == userId && p.UserLicense.IsConcurrent).ToArrayAsync(cancellationToken);
        // Returns early when the user holds no concurrent licence.
        if (relationships.IsEmpty()) return;

        foreach (var license in relationships)
        {
            // Recorded as an automatic removal. The source argument appears only in the log.
            await licenseTelemetryRecorder.Record(Guid.Parse(license.UserId),
                new(license.UserLicense.LicenseUID, license.UserLicense.LicenseType, license.UserLicense.IsConcurrent),
                new(LicenseEventOperation.Removed, LicenseEventMethod.Automatic), cancellationToken);
            logger.LogWarning("[Collect concurrent license] Concurrent license was collected for user {UserId}. Caller: {Source}",
                license.UserId, source);
        }

        _db.RemoveRange((IEnumerable<object>)relationships);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task LicenseCollector(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        // As CollectIfConcurrent, for all of the users' licences, taken by an administrator.
        var relationships = await _db.UserLicenseRelationships.Include(i => i.UserLicense)
            .Where(p => userIds.Contains(p.UserId)).ToArrayAsync(cancellationToken);
        // Each removal is recorded as manual. Guid.Parse failing on any holder stops the method
        // before anything is removed.
        foreach (var license in relationships)
            await licenseTelemetryRecorder.Record(Guid.Parse(license.UserId),
                new(license.UserLicense.LicenseUID, license.UserLicense.LicenseType, license.UserLicense.IsConcurrent),
                new(LicenseEventOperation.Removed, LicenseEventMethod.Manual), cancellationToken);
        _db.RemoveRange((IEnumerable<object>)relationships);
        // An empty userIds list matches no rows, so this save has nothing to write.
        await _db.SaveChangesAsync(cancellationToken);
    }
    #endregion
}
