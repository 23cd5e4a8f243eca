/*
 * Decides which business processes are blocked by Process Mining licensing and writes
 * license-related changes to the security audit log. ComputeAsync is the shared core: it counts
 * the licenses active at a given moment, loads every business process newest first, and blocks
 * every process beyond that count. Every public method calls it and treats a null result, meaning
 * the feature flag is off or the process table is missing, as nothing to block or report.
 * GetBlockedAsync and EnsureLicensedAsync answer per-request checks. LogChangesAsync compares a
 * CaptureAsync snapshot with the current state, while LogLicenseTransitionsAsync audits license
 * starts and ends from the last seven days.
 */
using System.Data;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Npgsql;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.FeatureFlags;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;

namespace WelveLia.Services.Core.License.PM;

public sealed class BusinessProcessLicenseAvailability : IBusinessProcessLicenseAvailability
{
    /// <summary>
    /// License rows are read from this context, business processes from _aiDb, and already-logged
    /// transitions from _auditDb.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly AiDbContext _aiDb;
    private readonly AuditDbContext _auditDb;
    private readonly IFeatureFlagState _featureFlagState;
    private readonly IDateTimeProvider _timeProvider;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly ILogger<BusinessProcessLicenseAvailability> _logger;

    public BusinessProcessLicenseAvailability(
        PSDatabaseContext db,
        AiDbContext aiDb,
        AuditDbContext auditDb,
        IFeatureFlagState featureFlagState,
        IDateTimeProvider timeProvider,
        ISecurityAuditService securityAuditService,
        ILogger<BusinessProcessLicenseAvailability> logger
        )
    {
        _db = db;
        _aiDb = aiDb;
        _auditDb = auditDb;
        _featureFlagState = featureFlagState;
        _timeProvider = timeProvider;
        _securityAuditService = securityAuditService;
        _logger = logger;
    }

    public async Task<IReadOnlySet<Guid>> GetBlockedAsync(IReadOnlyCollection<Guid> businessProcessIds, CancellationToken cancellationToken)
    {
        // An empty request returns at once without touching either database.
        if (businessProcessIds.Count == 0)
        {
            return new HashSet<Guid>();
        }

        var availability = await ComputeAsync(_timeProvider.UtcNow, cancellationToken);
        // A null availability reports nothing as blocked, so licensing does not restrict callers
        // while the module is off or the process table is absent.
        if (availability is null)
        {
            return new HashSet<Guid>();
        }

        // Only requested ids that are blocked are returned, so an id unknown to the process table
        // is never reported blocked.
        return businessProcessIds.Where(availability.BlockedIds.Contains).ToHashSet();
    }

    public async Task EnsureLicensedAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        var blocked = await GetBlockedAsync([businessProcessId], cancellationToken);
        if (blocked.Contains(businessProcessId))
        {
            throw new BusinessProcessLicenseNotAssignedException(businessProcessId);
        }
    }

    public async Task<BusinessProcessAvailabilitySnapshot> CaptureAsync(CancellationToken cancellationToken)
    {
        var availability = await ComputeAsync(_timeProvider.UtcNow, cancellationToken);
        if (availability is null)
        {
            return BusinessProcessAvailabilitySnapshot.Unavailable;
        }

        // This set holds the id of every listed process, blocked ones included; the blocked state
        // travels separately in BlockedIds.
        var allowed = availability.Processes
            .Select(process => process.Id)
            .ToHashSet();

        return new BusinessProcessAvailabilitySnapshot(allowed, availability.BlockedIds, IsAvailable: true);
    }

    public async Task LogChangesAsync(BusinessProcessAvailabilitySnapshot before, Guid actorUserId, CancellationToken cancellationToken)
    {
        // A snapshot taken while availability could not be computed gives no baseline, so nothing
        // is logged.
        if (!before.IsAvailable)
        {
            return;
        }

        var availability = await ComputeAsync(_timeProvider.UtcNow, cancellationToken);
        if (availability is null)
        {
            return;
        }

        foreach (var process in availability.Processes)
        {
            var isBlocked = availability.BlockedIds.Contains(process.Id);
            // A process missing from the earlier snapshot counts as previously unblocked, so a new
            // process that is blocked now is logged as an ended license.
            var wasBlocked = before.BlockedIds.Contains(process.Id);

            if (isBlocked == wasBlocked)
            {
                continue;
            }

            // An empty actor id is recorded as a system action with no actor user id. LogAsync
            // swallows write failures, so one failed entry does not stop the loop.
            await LogAsync(
                new SecurityLogArguments<SecurityLoggableAction>
                {
                    Action = isBlocked ? SecurityLoggableAction.BusinessProcessLicenseEnded : SecurityLoggableAction.BusinessProcessLicenseRestored,
                    ActionResult = AuditOperationResult.Success,
                    Subject = actorUserId == Guid.Empty ? AuditSubject.System : AuditSubject.CurrentUser,
                    ActorUserId = actorUserId == Guid.Empty ? null : actorUserId.ToString(),
                    Resource = BusinessProcessResource,
                    ResourceId = process.Id.ToString(),
                    Message = Shorten(process.Name),
                    Payload = new { ProcessName = process.Name, availability.ActiveLicensesCount }
                },
                cancellationToken);
        }
    }

    public async Task LogLicenseTransitionsAsync(CancellationToken cancellationToken)
    {
        if (!IsModuleEnabled())
        {
            return;
        }

        var now = _timeProvider.UtcNow;
        // The window reaches back seven days from the current time.
        var windowStart = now - LicenseTransitionsWindow;

        // Only Active licenses are loaded whose start lies in (now − 7 days, now] or whose end
        // lies in [now − 7 days, now). A license ending exactly at now is not picked up until a
        // later run.
        var licenses = await _db.ProcessMiningLicenses
            .AsNoTracking()
            .Where(license => license.LicenseStatus == QLicenseCore.LicenseStatus.Active)
            .Where(license =>
                windowStart < license.StartDate && license.StartDate <= now ||
                windowStart <= license.EndDate && license.EndDate < now)
            .ToListAsync(cancellationToken);

        var transitions = new List<LicenseTransition>();
        foreach (var license in licenses)
        {
            // A license created after its start date produces no activation entry; the expiry
            // check below applies the same rule to the end date.
            if (windowStart < license.StartDate && license.StartDate <= now && license.CreatedOn <= license.StartDate)
            {
                // Availability is compared one second before the start against the start itself.
                transitions.Add(new LicenseTransition(license, SecurityLoggableAction.ProcessMiningLicenseActivated, license.StartDate - AfterBoundary, license.StartDate));
            }

            if (windowStart <= license.EndDate && license.EndDate < now && license.CreatedOn <= license.EndDate)
            {
                // Availability is compared at the end against one second after it.
                transitions.Add(new LicenseTransition(license, SecurityLoggableAction.ProcessMiningLicenseExpired, license.EndDate, license.EndDate + AfterBoundary));
            }
        }

        foreach (var transition in transitions)
        {
            // A transition already recorded with the same action name and license id is skipped,
            // so overlapping runs log each transition at most once.
            if (await IsLoggedAsync(transition, cancellationToken))
            {
                continue;
            }

            var before = await ComputeAsync(transition.Before, cancellationToken);
            var after = await ComputeAsync(transition.After, cancellationToken);

            // The run stops here without recording the remaining transitions. Those still inside
            // the window are attempted again on a later run, because no audit record exists for
            // them.
            if (before is null || after is null)
            {
                return;
            }

            // The payload names the processes whose blocked state differs between the two moments.
            await LogAsync(
                new SecurityLogArguments<SecurityLoggableAction>
                {
                    Action = transition.Action,
                    ActionResult = AuditOperationResult.Success,
                    Subject = AuditSubject.System,
                    Resource = LicenseResource,
                    ResourceId = transition.License.Id.ToString(),
                    Message = transition.License.LicenseUID,
                    Payload = new
                    {
                        LicenseUid = transition.License.LicenseUID,
                        transition.License.StartDate,
                        transition.License.EndDate,
                        BlockedProjects = after.Processes.Where(process => after.BlockedIds.Contains(process.Id) && !before.BlockedIds.Contains(process.Id)).Select(process => process.Name).ToList(),
                        UnblockedProjects = after.Processes.Where(process => !after.BlockedIds.Contains(process.Id) && before.BlockedIds.Contains(process.Id)).Select(process => process.Name).ToList(),
                        after.ActiveLicensesCount
                    }
                },
                cancellationToken);
        }
    }

    private async Task<Availability?> ComputeAsync(DateTime moment, CancellationToken cancellationToken)
    {
        if (!IsModuleEnabled())
        {
            return null;
        }

        // The counting condition comes from ProcessMiningLicense.ActiveAt, evaluated at the
        // requested moment rather than the current time.
        var licensesCount = await _db.ProcessMiningLicenses
            .CountAsync(ProcessMiningLicense.ActiveAt(moment), cancellationToken);

        List<ProcessReference> processes;

        try
        {
            // Newest processes come first; ordering by Id as well makes ties on CreatedAt resolve
            // the same way on every call.
            processes = await _aiDb.BusinessProcesses
                .AsNoTracking()
                .OrderByDescending(process => process.CreatedAt)
                .ThenBy(process => process.Id)
                .Select(process => new ProcessReference(process.Id, process.Name))
                .ToListAsync(cancellationToken);
        }
        catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            // Only a missing table is tolerated; any other database error propagates to the
            // caller.
            _logger.LogWarning(exception, "Таблица процессов Аналитика процессов недоступна, доступность не вычислена");
            return null;
        }

        // Each active license covers one process, taken from the newest down. With 5 processes and
        // 3 licenses, the 2 oldest are blocked. With no licenses, all are blocked. With 5 or more
        // licenses, none are blocked.
        var blockedIds = processes.Skip(licensesCount).Select(process => process.Id).ToHashSet();

        return new Availability(processes, blockedIds, licensesCount);
    }

    private bool IsModuleEnabled()
    {
        // The same flag check also guards LogLicenseTransitionsAsync before it queries licenses.
        return _featureFlagState.GetEnabledFeatures().Contains("process_mining_module");
    }

    private Task<bool> IsLoggedAsync(LicenseTransition transition, CancellationToken cancellationToken)
    {
        // Matching compares the enum member name with the stored action text.
        var action = transition.Action.ToString();
        var licenseId = transition.License.Id.ToString();

        return _auditDb.SecurityRecords.AnyAsync(
            record => record.Action == action && record.ResourceId == licenseId,
            cancellationToken);
    }

    private async Task LogAsync(SecurityLogArguments<SecurityLoggableAction> arguments, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation still propagates. Any other failure from the audit service is logged as
            // an error and swallowed.
            await _securityAuditService.LogInfo(arguments, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Не удалось записать в журнал {Action} для {Resource} {ResourceId}", arguments.Action, arguments.Resource, arguments.ResourceId);
        }
    }

    private static string Shorten(string message)
    {
        // Longer messages keep 127 characters plus an ellipsis, giving exactly 128. A
        // 200-character name becomes 127 characters followed by "…".
        return message.Length > MessageMaxLength ? string.Concat(message.AsSpan(0, MessageMaxLength - 1), "…") : message;
    }

    /// <summary>
    /// Holds only the id and name projected from each business process row.
    /// </summary>
    private sealed record ProcessReference(Guid Id, string Name);

    /// <summary>
    /// Processes stays in newest-first order; ActiveLicensesCount is the count that split them into
    /// covered and blocked.
    /// </summary>
    private sealed record Availability(
        IReadOnlyList<ProcessReference> Processes,
        IReadOnlySet<Guid> BlockedIds,
        int ActiveLicensesCount
    );

    /// <summary>
    /// Before and After are the two moments whose availability is compared for this license
    /// boundary.
    /// </summary>
    private sealed record LicenseTransition(
        ProcessMiningLicense License,
        SecurityLoggableAction Action,
        DateTime Before,
        DateTime After
    );

    private const int MessageMaxLength = 128;
    private const string BusinessProcessResource = "BusinessProcess";
    private const string LicenseResource = "ProcessMiningLicense";

    /// <summary>
    /// Sets how far back LogLicenseTransitionsAsync looks for license starts and ends.
    /// </summary>
    private static readonly TimeSpan LicenseTransitionsWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// The one-second offset places one comparison moment just outside a license boundary and the
    /// other on it.
    /// </summary>
    private static readonly TimeSpan AfterBoundary = TimeSpan.FromSeconds(1);
}
