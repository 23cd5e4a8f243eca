/*
 * Keeps a registry that links an external account, keyed by source system and external id, to an
 * employee row, stored directly through the EF Core context with a status lifecycle. Single
 * lookups and the per-employee listing treat AutoMatched, Confirmed and Merged rows as active,
 * while the bulk readers accept only Confirmed rows. Writers create or update mappings,
 * auto-confirm a new mapping when its confidence reaches the configured threshold, repoint pending
 * mappings by exact email through the property reader, and move mappings to Confirmed, Rejected or
 * Removed. After a removal, the employee's OCEL objects are purged through the event store once no
 * Confirmed mapping remains for that employee.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Logging;
using WelveLia.Domain.Identity.Configuration;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// Сервис реестра identity-маппингов. EF Core напрямую — без репозиториев.
/// Свойства сотрудников — через <see cref="IEmployeePropertyReader"/>, OCEL-purge — через
/// <see cref="IOcelEventStore"/>.
/// </summary>
public sealed class EmployeeIdentityService : IEmployeeIdentityService
{
    /// <summary>
    /// Scoped EF Core context; every method reads and saves through it, so tracked entities from
    /// one call stay attached for later calls on the same instance.
    /// </summary>
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Used only by AutoMatchByEmailAsync to find employees whose Email property matches a batch of
    /// addresses.
    /// </summary>
    private readonly IEmployeePropertyReader _propertyReader;
    /// <summary>
    /// Used only by the orphan purge after mappings are removed or deactivated.
    /// </summary>
    private readonly IOcelEventStore _ocelStore;
    private readonly ILogger<EmployeeIdentityService> _logger;
    /// <summary>
    /// Supplies AutoConfirmThreshold and EmailConfidence; the options value is read once when the
    /// service is constructed.
    /// </summary>
    private readonly IdentityResolutionOptions _opts;

    public EmployeeIdentityService(
        AiDbContext dbContext,
        IEmployeePropertyReader propertyReader,
        IOcelEventStore ocelStore,
        IOptions<IdentityResolutionOptions> options,
        ILogger<EmployeeIdentityService> logger)
    {
        _dbContext = dbContext;
        _propertyReader = propertyReader;
        _ocelStore = ocelStore;
        _logger = logger;
        _opts = options.Value;
    }

    /// <summary>
    /// Returns the EmployeeRowId of the first active mapping for the pair, or null when none
    /// exists; Rejected and Removed mappings never resolve, and the query has no ordering.
    /// </summary>
    public Task<string?> ResolveEmployeeRowIdAsync(
        string sourceSystem, string externalId, CancellationToken cancellationToken) =>
        _dbContext.EmployeeExternalIdentities
            .Where(identity => identity.SourceSystem == sourceSystem &&
                               identity.ExternalId == externalId &&
                               (identity.Status == IdentityMappingStatus.AutoMatched ||
                                identity.Status == IdentityMappingStatus.Confirmed ||
                                identity.Status == IdentityMappingStatus.Merged))
            .Select(identity => identity.EmployeeRowId)
            .FirstOrDefaultAsync(cancellationToken);

    public async Task<EmployeeExternalIdentity> AddOrUpdateAsync(
        string employeeRowId,
        string sourceSystem,
        string externalId,
        IdentityMatchMethod method,
        float confidence,
        Guid? proposedByUserId,
        string? displayName = null,
        string? email = null,
        string? avatarUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Looks up any mapping for the pair regardless of status, so a Rejected or Removed row is
        // also found and updated in place rather than duplicated.
        var existing = await _dbContext.EmployeeExternalIdentities
            .FirstOrDefaultAsync(
                identity => identity.SourceSystem == sourceSystem && identity.ExternalId == externalId,
                cancellationToken);

        var now = DateTimeOffset.UtcNow;

        // For an existing row the status is left as it was; only a Confirmed row is protected from
        // being overwritten.
        if (existing is not null)
        {
            // Confirmed — пользователь осознанно подтвердил; автоповтор превращает
            // confirmed в auto_matched с confidence ниже порога и сбрасывает
            // его в pending-очередь (I6). Не даунгрейдим.
            if (existing.Status == IdentityMappingStatus.Confirmed)
            {
                _logger.LogInformation(
                    "Identity AddOrUpdate skip (already confirmed): {MappingId}, SourceSystem={SourceSystem}, ExternalIdHash={ExternalIdHash}",
                    existing.Id, sourceSystem, IdentityEvidenceHasher.Hash(externalId));
                return existing;
            }

            // Target, method and confidence are always replaced, but each optional profile field
            // is replaced only when a non-null value is passed, so a call without an email keeps
            // the stored one.
            existing.EmployeeRowId = employeeRowId;
            existing.Method = method;
            existing.Confidence = confidence;
            existing.DisplayName = displayName ?? existing.DisplayName;
            existing.Email = email ?? existing.Email;
            existing.AvatarUrl = avatarUrl ?? existing.AvatarUrl;

            await _dbContext.SaveChangesAsync(cancellationToken);
            return existing;
        }

        // Only a new mapping gets its status from confidence: with a threshold of 0.9, confidence
        // 0.95 yields Confirmed and 0.8 yields AutoMatched.
        var status = confidence >= _opts.AutoConfirmThreshold
            ? IdentityMappingStatus.Confirmed
            : IdentityMappingStatus.AutoMatched;

        var entity = new EmployeeExternalIdentity
        {
            EmployeeRowId = employeeRowId,
            SourceSystem = sourceSystem,
            ExternalId = externalId,
            Method = method,
            Confidence = confidence,
            DisplayName = displayName,
            Email = email,
            AvatarUrl = avatarUrl,
            Status = status,
            ProposedAt = now,
            ConfirmedAt = status == IdentityMappingStatus.Confirmed ? now : null,
            ProposedByUserId = proposedByUserId,
            ConfirmedByUserId = status == IdentityMappingStatus.Confirmed ? proposedByUserId : null
        };

        // The catch handles only the PostgreSQL unique-violation code 23505; any other save
        // failure propagates to the caller.
        try
        {
            _dbContext.EmployeeExternalIdentities.Add(entity);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            // UNIQUE-race (I7): параллельный поток успел создать маппинг с тем же
            // (SourceSystem, ExternalId) между FirstOrDefault и SaveChanges.
            // Reload и return существующую запись (идемпотентно).
            _logger.LogInformation(
                "Identity AddOrUpdate UNIQUE-race (23505): SourceSystem={SourceSystem}, ExternalIdHash={ExternalIdHash}",
                sourceSystem, IdentityEvidenceHasher.Hash(externalId));

            // Detach добавленную сущность чтобы не дёргать снова SaveChanges
            _dbContext.Entry(entity).State = EntityState.Detached;

            // Re-reads the row that the competing writer inserted, so both callers receive the
            // same stored mapping; the caller's values are not applied to it.
            return await _dbContext.EmployeeExternalIdentities
                .FirstAsync(identity => identity.SourceSystem == sourceSystem &&
                                        identity.ExternalId == externalId,
                            cancellationToken);
        }

        // Reached only when the insert succeeded, so entity.Id is the identifier assigned to the
        // new row.
        _logger.LogInformation(
            "Identity-маппинг создан: {MappingId}, Employee={EmployeeRowId}, SourceSystem={SourceSystem}, Method={Method}, Status={Status}, Confidence={Confidence}",
            entity.Id, employeeRowId, sourceSystem, method, status, confidence);

        return entity;
    }

    /// <summary>
    /// Lists every active mapping of one employee across all source systems; an unknown employee
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeExternalIdentity>> GetAllIdentitiesAsync(
        string employeeRowId,
        CancellationToken cancellationToken) =>
        await _dbContext.EmployeeExternalIdentities
            .Where(identity => identity.EmployeeRowId == employeeRowId &&
                               (identity.Status == IdentityMappingStatus.AutoMatched ||
                                identity.Status == IdentityMappingStatus.Confirmed ||
                                identity.Status == IdentityMappingStatus.Merged))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Batch resolver for one source system that maps each external id to its employee row,
    /// considering only Confirmed mappings; ids with no Confirmed mapping are simply absent from
    /// the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetConfirmedEmployeeRowIdsAsync(
        string sourceSystem,
        IReadOnlyCollection<string> externalIds,
        CancellationToken cancellationToken)
    {
        // An empty id list returns early without querying the database.
        if (externalIds.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        var rows = await _dbContext.EmployeeExternalIdentities
            .Where(identity => identity.SourceSystem == sourceSystem &&
                               identity.Status == IdentityMappingStatus.Confirmed &&
                               externalIds.Contains(identity.ExternalId))
            .Select(identity => new { identity.ExternalId, identity.EmployeeRowId })
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a repeated ExternalId, so this relies on at most one Confirmed
        // row per external id within a single source system; keys compare case-sensitively.
        return rows
            .ToDictionary(
                row => row.ExternalId,
                row => row.EmployeeRowId,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Same resolution across several source systems at once, where one external id can be
    /// Confirmed under more than one system.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetConfirmedEmployeeRowIdsAsync(
        IReadOnlyCollection<string> sourceSystems,
        IReadOnlyCollection<string> externalIds,
        CancellationToken cancellationToken)
    {
        // Either collection being empty means nothing can match, so the database is not queried.
        if (externalIds.Count == 0 || sourceSystems.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        var rows = await _dbContext.EmployeeExternalIdentities
            .Where(identity => sourceSystems.Contains(identity.SourceSystem) &&
                               identity.Status == IdentityMappingStatus.Confirmed &&
                               externalIds.Contains(identity.ExternalId))
            .Select(identity => new { identity.ExternalId, identity.EmployeeRowId })
            .ToListAsync(cancellationToken);

        // When an external id maps to several employees, the ordinally smallest EmployeeRowId
        // wins, making the result deterministic: rows emp-b and emp-a for one id both resolve to
        // emp-a.
        return rows
            .GroupBy(row => row.ExternalId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(row => row.EmployeeRowId)
                              .OrderBy(id => id, StringComparer.Ordinal)
                              .First(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Repoints AutoMatched mappings that carry an email to the single employee whose Email
    /// property matches, returning how many mappings changed.
    /// </summary>
    public async Task<int> AutoMatchByEmailAsync(CancellationToken cancellationToken)
    {
        // Обрабатываем только auto_matched (Pending) записи с email — кандидаты на enrichment
        var unmatched = await _dbContext.EmployeeExternalIdentities
            .Where(identity => identity.Status == IdentityMappingStatus.AutoMatched && identity.Email != null)
            .ToListAsync(cancellationToken);

        if (unmatched.Count == 0)
        {
            return 0;
        }

        // Свойства сотрудников читаются через IEmployeePropertyReader:
        // батчевый поиск по списку email — один запрос.
        var distinctEmails = unmatched
            .Select(identity => identity.Email!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var employeeIdsByEmail = await _propertyReader.FindEmployeesByPropertyValuesBatchAsync(
            "Email", distinctEmails, cancellationToken);

        var matchCount = 0;
        var now        = DateTimeOffset.UtcNow;

        foreach (var identity in unmatched)
        {
            // Each mapping's email is trimmed and lower-cased before lookup, so the reader's
            // result is consulted under that normalized key.
            var normalized = identity.Email!.Trim().ToLowerInvariant();

            // A missing key means no employee has the address, and two or more candidates mean it
            // is ambiguous; both leave the mapping unchanged.
            if (!employeeIdsByEmail.TryGetValue(normalized, out var candidateIds) || candidateIds.Count != 1)
            {
                continue; // unknown или ambiguous — не матчим
            }

            var matchedEmployeeId = candidateIds[0];

            // Обновляем маппинг: перенаправляем externalId на Employee по email.
            if (identity.EmployeeRowId == matchedEmployeeId)
            {
                continue;
            }

            identity.EmployeeRowId = matchedEmployeeId;
            identity.Method        = IdentityMatchMethod.EmailExact;
            // The configured email confidence replaces whatever confidence the mapping had before.
            identity.Confidence    = (float)_opts.EmailConfidence;

            // Email-confidence ≥ порог авто-подтверждения → сразу confirmed.
            if (_opts.EmailConfidence >= _opts.AutoConfirmThreshold)
            {
                identity.Status      = IdentityMappingStatus.Confirmed;
                identity.ConfirmedAt = now;
            }

            matchCount++;
        }

        // All changes are written in one SaveChanges after the loop, so a failure saves none of
        // them.
        if (matchCount > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation(
                "AutoMatchByEmail: обновлено {Count} маппингов", matchCount);
        }

        return matchCount;
    }

    /// <summary>
    /// Sets Confirmed and records who confirmed it and when, whatever the current status;
    /// FirstAsync throws when no mapping has this id.
    /// </summary>
    public async Task<EmployeeExternalIdentity> ConfirmAsync(
        Guid mappingId,
        Guid actorUserId,
        CancellationToken cancellationToken)
    {
        var mapping = await _dbContext.EmployeeExternalIdentities
            .FirstAsync(identity => identity.Id == mappingId, cancellationToken);

        mapping.Status            = IdentityMappingStatus.Confirmed;
        mapping.ConfirmedAt       = DateTimeOffset.UtcNow;
        mapping.ConfirmedByUserId = actorUserId;

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Identity-маппинг {MappingId} подтверждён пользователем {UserId}",
            mappingId, actorUserId);

        return mapping;
    }

    /// <summary>
    /// Marks the mapping Rejected with actor, time and reason, regardless of its current status; an
    /// unknown id makes FirstAsync throw.
    /// </summary>
    public async Task<EmployeeExternalIdentity> RejectAsync(
        Guid mappingId,
        Guid actorUserId,
        string reason,
        CancellationToken cancellationToken)
    {
        var mapping = await _dbContext.EmployeeExternalIdentities
            .FirstAsync(identity => identity.Id == mappingId, cancellationToken);

        mapping.Status           = IdentityMappingStatus.Rejected;
        mapping.RejectedAt       = DateTimeOffset.UtcNow;
        mapping.RejectedByUserId = actorUserId;
        mapping.RejectReason     = reason;

        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Identity-маппинг {MappingId} отклонён пользователем {UserId}",
            mappingId, actorUserId);

        return mapping;
    }

    /// <summary>
    /// Reverts a Confirmed mapping to Removed, reusing the rejection timestamp and actor fields to
    /// record who removed it.
    /// </summary>
    public async Task<EmployeeExternalIdentity> RemoveAsync(
        Guid mappingId,
        Guid actorUserId,
        CancellationToken cancellationToken)
    {
        var mapping = await _dbContext.EmployeeExternalIdentities
            .FirstAsync(identity => identity.Id == mappingId, cancellationToken);

        // Удаление разрешено только для подтверждённого маппинга
        if (mapping.Status != IdentityMappingStatus.Confirmed)
        {
            throw new InvalidOperationException(
                $"Удалить можно только подтверждённый маппинг. Текущий статус: {mapping.Status}.");
        }

        mapping.Status           = IdentityMappingStatus.Removed;
        mapping.RejectedAt       = DateTimeOffset.UtcNow;
        mapping.RejectedByUserId = actorUserId;

        // The save must happen before the purge check, because that check queries the database and
        // would otherwise still count this mapping as Confirmed.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Событийный граф Employee этого сотрудника построен по confirmed-маппингу:
        // без активных маппингов он устаревает — удаляем (кроме случая, когда
        // есть другие confirmed-маппинги)
        await PurgeOcelEmployeeIfOrphanedAsync(mapping.EmployeeRowId, cancellationToken);

        _logger.LogInformation(
            "Identity-маппинг {MappingId} удалён (откат Confirmed) пользователем {UserId}",
            mappingId, actorUserId);

        return mapping;
    }

    /// <summary>
    /// Moves every active mapping of the employee to Removed with one shared timestamp, then runs
    /// the orphan purge.
    /// </summary>
    public async Task DeactivateAllForEmployeeAsync(
        string employeeRowId,
        Guid actorUserId,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;

        var activeMappings = await _dbContext.EmployeeExternalIdentities
            .Where(identity => identity.EmployeeRowId == employeeRowId &&
                               (identity.Status == IdentityMappingStatus.AutoMatched ||
                                identity.Status == IdentityMappingStatus.Confirmed ||
                                identity.Status == IdentityMappingStatus.Merged))
            .ToListAsync(cancellationToken);

        foreach (var mapping in activeMappings)
        {
            mapping.Status           = IdentityMappingStatus.Removed;
            mapping.RejectedAt       = now;
            mapping.RejectedByUserId = actorUserId;
        }

        // Nothing is written when the employee had no active mappings, yet the purge below still
        // runs and can clear objects left from earlier removals.
        if (activeMappings.Count > 0)
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        await PurgeOcelEmployeeIfOrphanedAsync(employeeRowId, cancellationToken);

        _logger.LogInformation(
            "DeactivateAllForEmployee: Employee={EmployeeRowId}, отключено {Count} маппингов пользователем {UserId}",
            employeeRowId, activeMappings.Count, actorUserId);
    }

    /// <summary>
    /// Удаляет событийный граф Employee, если после отключения маппинга у сотрудника
    /// не осталось confirmed-маппингов: иначе только что отключённые externalId
    /// продолжали бы фигурировать в графе.
    /// </summary>
    private async Task PurgeOcelEmployeeIfOrphanedAsync(
        string employeeRowId, CancellationToken cancellationToken)
    {
        var hasConfirmed = await _dbContext.EmployeeExternalIdentities
            .AnyAsync(identity => identity.EmployeeRowId == employeeRowId &&
                                  identity.Status == IdentityMappingStatus.Confirmed,
                      cancellationToken);

        if (hasConfirmed)
        {
            return;
        }

        await _ocelStore.PurgeEmployeeObjectsAsync(employeeRowId, cancellationToken);
    }
}
