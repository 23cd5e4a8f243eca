/*
 * Manages the links between user accounts, keyed by Guid, and employee rows, keyed by a string id,
 * stored as EvvivioUserEmployeeLinks rows in AiDbContext. New links come from tiered automatic
 * matching, from admin or self-service proposals, or from admin-confirmed assignment. All of them
 * go through CreateLinkSafeAsync, which saves the link as Conflicted when the employee row is
 * missing or a PostgreSQL unique violation occurs. Confirm, reject, remove and dismiss move links
 * between Suggested, Confirmed, Conflicted, Rejected and Removed, then notify the affected users
 * after saving. Links created or confirmed as Confirmed are mirrored to the external employee
 * identity service. Read methods return a paged list, per-status counters and a detail view,
 * adding user and employee data fetched in batches.
 */
using WelveLia.Domain.Identity.Configuration;
using WelveLia.Domain.Identity.Enums;
using WelveLia.Application.Identity;
using WelveLia.AI.Persistence;
using QLicenseCore;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Identity.Dto;
using WelveLia.Application.Identity.Logging;
using WelveLia.AI.Services.Identity.Matchers;
using WelveLia.Application.Identity.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IIdentityEmployeeIdentityService =  WelveLia.AI.Services.Identity.IEmployeeIdentityService;
using WelveLia.AI.Services.Identity;

namespace WelveLia.Services.Identity;

public sealed class UserEmployeeLinkService : IUserEmployeeLinkService
{
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Matchers are re-sorted by TierOrder on every auto-link call, so the order in which they are
    /// registered does not matter.
    /// </summary>
    private readonly IEnumerable<IUserEmployeeMatcher> _matchers;
    private readonly IIdentityEmployeeIdentityService _identityService;
    private readonly IUserDirectoryReader _userDirectory;
    private readonly IEmployeePropertyReader _propertyReader;
    private readonly IIdentityResolutionNotifier _notifier;
    private readonly ILogger<UserEmployeeLinkService> _logger;
    /// <summary>
    /// Holds the options value read once in the constructor. AutoConfirmThreshold here decides
    /// whether an auto-match becomes Confirmed or Suggested.
    /// </summary>
    private readonly IdentityResolutionOptions _opts;

    private const int AdminListSearchLimit = 1000;
    private const int MaxPageSize = 200;

    public UserEmployeeLinkService(
        AiDbContext dbContext,
        IEnumerable<IUserEmployeeMatcher> matchers,
        IIdentityEmployeeIdentityService identityService,
        IUserDirectoryReader userDirectory,
        IEmployeePropertyReader propertyReader,
        IOptions<IdentityResolutionOptions> options,
        IIdentityResolutionNotifier notifier,
        ILogger<UserEmployeeLinkService> logger)
    {
        _dbContext = dbContext;
        _matchers = matchers;
        _identityService = identityService;
        _userDirectory = userDirectory;
        _propertyReader = propertyReader;
        _notifier = notifier;
        _logger = logger;
        _opts = options.Value;
    }

    /// <summary>
    /// Only Confirmed, Suggested and Conflicted count as active, so a user whose links are all
    /// Rejected or Removed gets null. The query has no ordering, so if several active links exist,
    /// the method returns the first row the database yields.
    /// </summary>
    public async Task<EvvivioUserEmployeeLink?> GetActiveLinkForUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        var link = await _dbContext.EvvivioUserEmployeeLinks
            .FirstOrDefaultAsync(link => link.UserId == userId && (link.Status == IdentityMappingStatus.Confirmed ||
                                                                   link.Status == IdentityMappingStatus.Suggested ||
                                                                   link.Status == IdentityMappingStatus.Conflicted),
                cancellationToken);
        return link;
    }

    public async Task<EvvivioUserEmployeeLink?> TryAutoLinkAsync(Guid userId, CancellationToken cancellationToken)
    {
        var active = await GetActiveLinkForUserAsync(userId, cancellationToken);
        // Only an existing Confirmed link stops auto-linking. An existing Suggested or Conflicted
        // link does not, and a new row is added beside it.
        if (active is not null && active.Status == IdentityMappingStatus.Confirmed)
        {
            _logger.LogDebug(
                "Auto-link skip: пользователь {UserId} уже имеет Confirmed link {LinkId}", userId, active.Id);
            return null;
        }

        // Iterate tiers in priority order; stop at FIRST tier that gives ≥ 1 candidate
        IReadOnlyList<MatchCandidate>? winningTier = null;
        // The tier search stops at the first matcher that returns anything. A lower tier with a
        // better match is never consulted once a higher-priority tier has produced candidates.
        foreach (var matcher in _matchers.OrderBy(matcher => matcher.TierOrder))
        {
            var candidates = await matcher.FindCandidatesAsync(userId, cancellationToken);
            _logger.LogDebug(
                "Tier {TierName}: {Count} кандидатов для {UserId}",
                matcher.TierName, candidates.Count, userId);

            if (candidates.Count > 0)
            {
                winningTier = candidates;
                break;
            }
        }

        // No tier produced a candidate, so nothing is written and the caller gets null.
        if (winningTier is null || winningTier.Count == 0)
        {
            return null;
        }

        // Detect conflict-twin: ≥ 2 разных employee_row_id в одном tier
        var uniqueEmployees = winningTier
            .Select(candidate => candidate.EmployeeRowId)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (uniqueEmployees.Count > 1)
        {
            _logger.LogWarning(
                "Auto-link конфликт для {UserId}: tier дал {Count} разных Employee — создаём Conflicted",
                userId, uniqueEmployees.Count);
            // The conflicted link records only the first candidate's employee and evidence. The
            // other candidates are not stored.
            var conflictedLink = await CreateLinkSafeAsync(userId, winningTier[0], IdentityMappingStatus.Conflicted,
                actorUserId: null, cancellationToken: cancellationToken);
            return conflictedLink;
        }

        // The first candidate in the winning tier is taken as the best match, so this relies on
        // each matcher returning its candidates best first.
        var best = winningTier[0];
        // With a threshold of 0.9, a confidence of 0.95 gives Confirmed and 0.8 gives Suggested.
        // Because actorUserId is null, an auto-confirmed link has no ConfirmedByUserId.
        var targetStatus = best.Confidence >= _opts.AutoConfirmThreshold
            ? IdentityMappingStatus.Confirmed
            : IdentityMappingStatus.Suggested;

        var link = await CreateLinkSafeAsync(userId, best, targetStatus, actorUserId: null, cancellationToken: cancellationToken);

        // CreateLinkSafeAsync can return Conflicted even when Confirmed was requested, so the
        // status is checked again before anything is mirrored externally.
        if (link.Status == IdentityMappingStatus.Confirmed)
        {
            await SyncToExternalIdentityAsync(link, cancellationToken);
        }

        return link;
    }

    /// <summary>
    /// Used when someone else proposes a link for the user. It is recorded with method Confirmed
    /// and confidence 1.0 but status Suggested, with the actor stored as ProposedByUserId. The
    /// evidence hash covers the user and employee pair.
    /// </summary>
    public async Task<EvvivioUserEmployeeLink> ProposeAsync(
        Guid userId, string employeeRowId, Guid actorUserId, CancellationToken cancellationToken)
    {
        var candidate = new MatchCandidate(
            employeeRowId,
            IdentityMatchMethod.Confirmed,
            1.0f,
            IdentityEvidenceHasher.Hash($"{userId}:{employeeRowId}"));

        var link = await CreateLinkSafeAsync(userId, candidate, IdentityMappingStatus.Suggested, actorUserId: actorUserId,
            cancellationToken: cancellationToken);
        return link;
    }

    /// <summary>
    /// Аутентифицированный пользователь сам указал соответствие между
    /// своей учётной записью и записью сотрудника. Результат — <c>Suggested</c>
    /// (требует подтверждения администратора). Аналогично <see cref="ProposeAsync"/>,
    /// но метод — <see cref="IdentityMatchMethod.UserSelfService"/>,
    /// confidence = 0.5, <c>ActorUserId = userId</c>.
    /// </summary>
    public async Task<EvvivioUserEmployeeLink> ProposeSelfServiceAsync(
        Guid userId, string employeeRowId, CancellationToken cancellationToken)
    {
        var candidate = new MatchCandidate(
            employeeRowId,
            IdentityMatchMethod.UserSelfService,
            0.5f,
            IdentityEvidenceHasher.Hash($"{userId}:{employeeRowId}"));

        var link = await CreateLinkSafeAsync(
            userId, candidate, IdentityMappingStatus.Suggested,
            actorUserId: userId, cancellationToken: cancellationToken);
        return link;
    }

    /// <summary>
    /// FirstAsync throws if no link has this id. The link's current status is not checked, so any
    /// link, including a rejected one, can be confirmed here.
    /// </summary>
    public async Task<EvvivioUserEmployeeLink> ConfirmAsync(Guid linkId, Guid actorUserId, CancellationToken cancellationToken)
    {
        var link = await _dbContext.EvvivioUserEmployeeLinks
                       .FirstAsync(item => item.Id == linkId, cancellationToken);

        var now = DateTimeOffset.UtcNow;
        link.Status = IdentityMappingStatus.Confirmed;
        link.ConfirmedAt = now;
        link.ConfirmedByUserId = actorUserId;

        // Auto-reject competitors with the same employee_row_id.
        var competitors = await _dbContext.EvvivioUserEmployeeLinks
            .Where(other => other.EmployeeRowId == link.EmployeeRowId
                            && other.Id != link.Id
                            && (other.Status == IdentityMappingStatus.Suggested
                                || other.Status == IdentityMappingStatus.Confirmed
                                || other.Status == IdentityMappingStatus.Conflicted))
            .ToListAsync(cancellationToken);

        foreach (var competitor in competitors)
        {
            competitor.Status = IdentityMappingStatus.Rejected;
            competitor.RejectedAt = now;
            competitor.RejectedByUserId = actorUserId;
            competitor.RejectReason = "conflict auto-resolved";
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The external sync and the notifications run only after the save succeeds. If one of them
        // fails, the database changes stay committed.
        await SyncToExternalIdentityAsync(link, cancellationToken);
        await _notifier.NotifyMyLinkChangedAsync(link.UserId, cancellationToken);
        // One notification is sent per rejected competitor, so a user who owned two competing
        // links is notified twice.
        foreach (var competitor in competitors)
        {
            await _notifier.NotifyMyLinkChangedAsync(competitor.UserId, cancellationToken);
        }

        if (competitors.Count > 0)
        {
            _logger.LogInformation(
                "EvvivioUserEmployeeLink {LinkId} подтверждён: User={UserId}, Employee={EmployeeRowId}, Actor={ActorId}, AutoRejectedCompetitors={Count}",
                linkId, link.UserId, link.EmployeeRowId, actorUserId, competitors.Count);
        }
        else
        {
            _logger.LogInformation(
                "EvvivioUserEmployeeLink {LinkId} подтверждён: User={UserId}, Employee={EmployeeRowId}, Actor={ActorId}",
                linkId, link.UserId, link.EmployeeRowId, actorUserId);
        }

        return link;
    }

    /// <summary>
    /// Any status can be rejected, and the reason may be null. No external sync is done here,
    /// unlike in confirmation.
    /// </summary>
    public async Task<EvvivioUserEmployeeLink> RejectAsync(Guid linkId, Guid actorUserId, string? reason, CancellationToken cancellationToken)
    {
        var link = await _dbContext.EvvivioUserEmployeeLinks.FirstAsync(item => item.Id == linkId, cancellationToken);
        link.Status = IdentityMappingStatus.Rejected;
        link.RejectedAt = DateTimeOffset.UtcNow;
        link.RejectedByUserId = actorUserId;
        link.RejectReason = reason;

        await _dbContext.SaveChangesAsync(cancellationToken);

        await _notifier.NotifyMyLinkChangedAsync(link.UserId, cancellationToken);

        _logger.LogInformation(
            "EvvivioUserEmployeeLink {LinkId} отклонён пользователем {ActorId}",
            linkId, actorUserId);

        return link;
    }

    public async Task<EvvivioUserEmployeeLink> RemoveAsync(Guid linkId, Guid actorUserId, CancellationToken cancellationToken)
    {
        var link = await _dbContext.EvvivioUserEmployeeLinks.FirstAsync(item => item.Id == linkId, cancellationToken);

        // Only Confirmed links can be removed. Suggested or Conflicted links go through
        // RejectAsync or DismissSuggestionsForUserAsync instead.
        if (link.Status != IdentityMappingStatus.Confirmed)
        {
            throw new InvalidOperationException(
                $"Удалить можно только подтверждённый link. Текущий статус: {link.Status}.");
        }

        link.Status = IdentityMappingStatus.Removed;
        // Removal reuses the RejectedAt and RejectedByUserId columns. RejectReason keeps whatever
        // value it had before.
        link.RejectedAt = DateTimeOffset.UtcNow;
        link.RejectedByUserId = actorUserId;

        await _dbContext.SaveChangesAsync(cancellationToken);

        await _notifier.NotifyMyLinkChangedAsync(link.UserId, cancellationToken);

        _logger.LogInformation(
            "EvvivioUserEmployeeLink {LinkId} удалён (откат Confirmed) пользователем {ActorId}",
            linkId, actorUserId);

        return link;
    }

    /// <summary>
    /// Создать новый link. Если сотрудник не найден или INSERT падает на
    /// unique-violation (23505) при race-condition двух параллельных confirm,
    /// неудачная запись отсоединяется от контекста и link сохраняется как Conflicted.
    /// </summary>
    private async Task<EvvivioUserEmployeeLink> CreateLinkSafeAsync(
        Guid userId,
        MatchCandidate candidate,
        IdentityMappingStatus desiredStatus,
        Guid? actorUserId,
        CancellationToken cancellationToken,
        string? assignReason = null)
    {
        // The employee's existence is checked before any insert. A missing row skips straight to
        // the Conflicted fallback below, without trying the requested status.
        var employeePresent = await _propertyReader.EmployeeRowIdExistsAsync(candidate.EmployeeRowId, cancellationToken);
        if (employeePresent)
        {
            var link = new EvvivioUserEmployeeLink
            {
                UserId = userId,
                Source = IdentityLinkSource.Evvivio,
                EmployeeRowId = candidate.EmployeeRowId,
                Status = desiredStatus,
                Method = candidate.Method,
                Confidence = candidate.Confidence,
                ProposedByUserId = actorUserId,
                ConfirmedByUserId = desiredStatus == IdentityMappingStatus.Confirmed ? actorUserId : null,
                ConfirmedAt = desiredStatus == IdentityMappingStatus.Confirmed ? DateTimeOffset.UtcNow : null,
                AssignReason = assignReason,
                EvidenceHash = candidate.EvidenceHash
            };

            _dbContext.EvvivioUserEmployeeLinks.Add(link);

            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
                return link;
            }
            catch (DbUpdateException exc) when (exc.InnerException is Npgsql.PostgresException { SqlState: "23505" })
            {
                // Detaching removes the failed entity from the change tracker. Without it, the
                // entity would still be in Added state, and the next SaveChangesAsync would try to
                // insert it again and fail.
                _dbContext.Entry(link).State = EntityState.Detached;
                _logger.LogInformation(
                    "Race-condition перехвачен: idx_user_employee_links_employee_confirmed_unique — " +
                    "другой пользователь создал Confirmed link на {EmployeeRowId}. " +
                    "Возвращаем существующую запись как Conflicted.",
                    candidate.EmployeeRowId);
            }
        }
        else
        {
            _logger.LogWarning(
                "Link на несуществующий EmployeeRowId {EmployeeRowId} – сохраняем как Conflicted",
                candidate.EmployeeRowId);
        }

        // This is a new row in both fallback cases, with no confirmation fields. Its save is not
        // wrapped in a try, so a failure here reaches the caller.
        var conflictedLink = new EvvivioUserEmployeeLink
        {
            UserId = userId,
            Source = IdentityLinkSource.Evvivio,
            EmployeeRowId = candidate.EmployeeRowId,
            Status = IdentityMappingStatus.Conflicted,
            Method = candidate.Method,
            Confidence = candidate.Confidence,
            ProposedByUserId = actorUserId,
            AssignReason = assignReason,
            EvidenceHash = candidate.EvidenceHash
        };

        _dbContext.EvvivioUserEmployeeLinks.Add(conflictedLink);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return conflictedLink;
    }

    private async Task SyncToExternalIdentityAsync(
        EvvivioUserEmployeeLink link, CancellationToken cancellationToken)
    {
        // The external record is always written with method Confirmed and confidence 1.0, whatever
        // the link's own method and confidence. The provider id is the user's Guid as a string,
        // and proposedByUserId is null for auto-confirmed links.
        await _identityService.AddOrUpdateAsync(
            employeeRowId: link.EmployeeRowId,
            sourceSystem: "evvivio",
            externalId: link.UserId.ToString(),
            method: IdentityMatchMethod.Confirmed,
            confidence: 1.0f,
            proposedByUserId: link.ConfirmedByUserId,
            cancellationToken: cancellationToken);
    }

    public async Task<PaginatedResult<UserEmployeeLinkSummary>> ListLinksAsync(
        ListLinksQuery query,
        CancellationToken cancellationToken)
    {
        // AsNoTracking is used because the rows are only read and mapped to summaries, never
        // modified.
        var baseQuery = _dbContext.EvvivioUserEmployeeLinks.AsNoTracking().AsQueryable();

        if (query.Status.HasValue)
        {
            baseQuery = baseQuery.Where(link => link.Status == query.Status.Value);
        }

        // The total is counted over the status-filtered set before Skip and Take, so it reflects
        // all matching links, not just the current page.
        var totalCount = await baseQuery.CountAsync(cancellationToken);

        // SortBy must match exactly ("status" or "confidence"); anything else sorts by CreatedAt.
        // SortDir is case-insensitive, and each branch has its own default: status ascending,
        // confidence and CreatedAt descending. Ties fall back to newest first.
        IQueryable<EvvivioUserEmployeeLink> ordered = query.SortBy switch
        {
            "status" => string.Equals(query.SortDir, "desc", StringComparison.OrdinalIgnoreCase)
                ? baseQuery.OrderByDescending(link => link.Status).ThenByDescending(link => link.CreatedAt)
                : baseQuery.OrderBy(link => link.Status).ThenByDescending(link => link.CreatedAt),
            "confidence" => string.Equals(query.SortDir, "asc", StringComparison.OrdinalIgnoreCase)
                ? baseQuery.OrderBy(link => link.Confidence).ThenByDescending(link => link.CreatedAt)
                : baseQuery.OrderByDescending(link => link.Confidence).ThenByDescending(link => link.CreatedAt),
            _ => string.Equals(query.SortDir, "asc", StringComparison.OrdinalIgnoreCase)
                ? baseQuery.OrderBy(link => link.CreatedAt)
                : baseQuery.OrderByDescending(link => link.CreatedAt)
        };

        var pageLinks = await ordered
            .Skip(query.Skip)
            .Take(query.Take)
            .ToListAsync(cancellationToken);

        // Ids are deduplicated so that each user and employee is fetched once, even when several
        // links on the page share them.
        var userIdsArray = pageLinks.Select(link => link.UserId).Distinct().ToArray();
        var employeeRowIdsArray = pageLinks.Select(link => link.EmployeeRowId).Distinct(StringComparer.Ordinal).ToArray();
        // One after the other: both lookups read the same PSDatabaseContext.
        var users = await _userDirectory.GetUsersBatchAsync(userIdsArray, cancellationToken);
        var employees = await _propertyReader.GetSummariesBatchAsync(employeeRowIdsArray, cancellationToken);

        var items = pageLinks
            .Select(link =>
            {
                // Users and employees not found in the batch results are tolerated. Users show
                // "(unknown)", and employees fall back to their row id as the display name.
                users.TryGetValue(link.UserId, out var user);
                employees.TryGetValue(link.EmployeeRowId, out var employee);

                return new UserEmployeeLinkSummary(
                    link.Id,
                    link.UserId,
                    user?.UserName ?? "(unknown)",
                    user?.DisplayName ?? "(unknown)",
                    user?.Email,
                    link.EmployeeRowId,
                    employee?.DisplayName ?? link.EmployeeRowId,
                    employee?.Department,
                    link.Status,
                    link.Method,
                    link.Confidence,
                    link.ProposedAt,
                    link.ConfirmedAt,
                    link.RejectedAt);
            })
            .ToList();

        // The page number is derived from the offset. Skip 40 with Take 20 gives 40/20+1 = 3, Skip
        // 30 with Take 20 gives 2 by integer division, and Take 0 is treated as 1, giving Skip+1.
        return new PaginatedResult<UserEmployeeLinkSummary>(
            items,
            totalCount,
            query.Skip / Math.Max(1, query.Take) + 1,
            query.Take);
    }

    public async Task<LinkStatusCounters> GetCountersAsync(CancellationToken cancellationToken)
    {
        // Один query вместо 5 — GROUP BY в БД.
        var grouped = await _dbContext.EvvivioUserEmployeeLinks
            .AsNoTracking()
            .GroupBy(link => link.Status)
            .Select(group => new { Status = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken);

        // A status with no rows is absent from the grouped result and counts as 0. Statuses
        // outside these five are grouped but never reported.
        int Get(IdentityMappingStatus status) => grouped.FirstOrDefault(item => item.Status == status)?.Count ?? 0;

        return new LinkStatusCounters(
            SuggestedCount: Get(IdentityMappingStatus.Suggested),
            ConfirmedCount: Get(IdentityMappingStatus.Confirmed),
            ConflictedCount: Get(IdentityMappingStatus.Conflicted),
            RejectedCount: Get(IdentityMappingStatus.Rejected),
            RemovedCount: Get(IdentityMappingStatus.Removed));
    }

    /// <summary>
    /// Returns null when the link does not exist. Missing user or employee data is shown as
    /// "(unknown)" or as the row id, as in the list view.
    /// </summary>
    public async Task<UserEmployeeLinkDetail?> GetLinkDetailAsync(Guid linkId, CancellationToken cancellationToken)
    {
        var link = await _dbContext.EvvivioUserEmployeeLinks.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == linkId, cancellationToken);
        if (link is null)
        {
            return null;
        }

        var user = await _userDirectory.GetUserAsync(link.UserId, cancellationToken);

        var rowIdsToFetch = new HashSet<string>(StringComparer.Ordinal) { link.EmployeeRowId };
        var conflictLinks = new List<EvvivioUserEmployeeLink>();
        // Conflict candidates are loaded only when the link itself is Conflicted. For any other
        // status the list stays empty.
        if (link.Status == IdentityMappingStatus.Conflicted)
        {
            // Competing links are the other active links on the same employee, ordered by
            // ProposedAt and then Id, so the order is stable even when proposal times are equal.
            conflictLinks = await _dbContext.EvvivioUserEmployeeLinks.AsNoTracking()
                .Where(item => item.EmployeeRowId == link.EmployeeRowId
                               && item.Id != linkId
                               && (item.Status == IdentityMappingStatus.Suggested
                                   || item.Status == IdentityMappingStatus.Confirmed
                                   || item.Status == IdentityMappingStatus.Conflicted))
                .OrderBy(item => item.ProposedAt)
                .ThenBy(item => item.Id)
                .ToListAsync(cancellationToken);

            // Every competing link shares this link's EmployeeRowId, so the set stays at a single
            // entry and one summary lookup covers them all.
            foreach (var other in conflictLinks)
            {
                rowIdsToFetch.Add(other.EmployeeRowId);
            }
        }

        var summaries = await _propertyReader.GetSummariesBatchAsync(rowIdsToFetch, cancellationToken);
        summaries.TryGetValue(link.EmployeeRowId, out var employeeSummary);

        var claimantIds = conflictLinks.Select(other => other.UserId).Distinct().ToList();
        // The batch user lookup is skipped when there are no claimants, and an empty dictionary is
        // used instead.
        var claimantUsers = claimantIds.Count > 0
            ? await _userDirectory.GetUsersBatchAsync(claimantIds, cancellationToken)
            : new Dictionary<Guid, EvvivioUserSummary>();

        var conflictCandidates = conflictLinks
            .Select(other =>
            {
                summaries.TryGetValue(other.EmployeeRowId, out var otherEmployee);
                claimantUsers.TryGetValue(other.UserId, out var otherUser);
                // Unlike the main user, a claimant missing from the directory gets a null display
                // name rather than "(unknown)".
                return new ConflictCandidate(
                    other.Id,
                    other.UserId,
                    otherUser?.DisplayName,
                    other.EmployeeRowId,
                    otherEmployee?.DisplayName ?? other.EmployeeRowId,
                    otherEmployee?.Email,
                    otherEmployee?.Department,
                    otherEmployee?.Position,
                    other.Confidence);
            })
            .ToList();

        return new UserEmployeeLinkDetail(
            link.Id,
            link.UserId,
            user?.UserName ?? "(unknown)",
            user?.DisplayName ?? "(unknown)",
            user?.Email,
            link.EmployeeRowId,
            employeeSummary?.DisplayName ?? link.EmployeeRowId,
            employeeSummary?.Email,
            employeeSummary?.Department,
            employeeSummary?.Position,
            link.Status,
            link.Method,
            link.Confidence,
            link.ProposedAt,
            link.ProposedByUserId,
            link.ConfirmedAt,
            link.ConfirmedByUserId,
            link.RejectedAt,
            link.RejectedByUserId,
            link.RejectReason,
            link.AssignReason,
            conflictCandidates);
    }

    public async Task<int> DismissSuggestionsForUserAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Only this user's Suggested links are dismissed. Confirmed and Conflicted links are left
        // unchanged.
        var suggested = await _dbContext.EvvivioUserEmployeeLinks
            .Where(link => link.UserId == userId && link.Status == IdentityMappingStatus.Suggested)
            .ToListAsync(cancellationToken);

        var now = DateTimeOffset.UtcNow;
        foreach (var link in suggested)
        {
            link.Status = IdentityMappingStatus.Rejected;
            link.RejectedAt = now;
            link.RejectedByUserId = userId;
            link.RejectReason = "user dismissed";
        }

        // The save and the notification happen only when something changed. The log line and the
        // returned count, possibly 0, are produced in every case.
        if (suggested.Count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            await _notifier.NotifyMyLinkChangedAsync(userId, cancellationToken);
        }

        _logger.LogInformation(
            "DismissSuggestions: для User={UserId} отклонено {Count} Suggested-предложений",
            userId, suggested.Count);

        return suggested.Count;
    }

    /// <summary>
    /// Admin-вызов: создать Confirmed-связку <c>evvivio:{userId} → employee:{rowId}</c>
    /// за один вызов. Маркерный <c>ActorUserId</c> — сам админ (admin-confirmed).
    /// </summary>
    public async Task<EvvivioUserEmployeeLink> ProposeAsAdminConfirmedAsync(
        Guid userId,
        string employeeRowId,
        Guid adminUserId,
        string? reason,
        CancellationToken cancellationToken)
    {
        // This evidence hash is built from the admin and the user, not the employee row, unlike
        // the hashes in the two propose methods.
        var candidate = new MatchCandidate(
            employeeRowId,
            IdentityMatchMethod.Confirmed,
            1.0f,
            IdentityEvidenceHasher.Hash($"admin:{adminUserId}:{userId}"));

        // A null or whitespace-only reason is stored as null, and any other reason is stored
        // trimmed, so "  moved team " becomes "moved team".
        var trimmedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        // Competing links are not rejected here, unlike in ConfirmAsync. A unique-constraint clash
        // makes the result Conflicted instead, and the admin becomes both ProposedByUserId and
        // ConfirmedByUserId.
        var link = await CreateLinkSafeAsync(
            userId, candidate, IdentityMappingStatus.Confirmed,
            actorUserId: adminUserId,
            cancellationToken: cancellationToken,
            assignReason: trimmedReason);

        // The external record is written only when the link really ended Confirmed. A Conflicted
        // fallback is never mirrored.
        if (link.Status == IdentityMappingStatus.Confirmed)
        {
            await SyncToExternalIdentityAsync(link, cancellationToken);
        }

        return link;
    }
}
