/*
 * Keeps a register of resources that could not be mapped to an employee, with one row per source
 * system, context key and raw resource. Each row holds a hit counter, first and last seen times,
 * an optional suggested match and a resolution time. UpsertAsync first adds the hit to an existing
 * row with a single server-side UPDATE, and inserts a row only when none matched; a concurrent
 * insert of the same key is caught as a unique violation and turned back into an update. Rows with
 * no ResolvedAt form the pending queue that ListPendingAsync and CountPendingAsync read, and
 * MarkResolvedAsync stamps ResolvedAt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Identity;

/// <inheritdoc cref="IUnmappedResourceService" />
public sealed class UnmappedResourceService : IUnmappedResourceService
{
    private readonly AiDbContext _dbContext;
    private readonly ILogger<UnmappedResourceService> _logger;

    /// <summary>
    /// Создаёт сервис.
    /// </summary>
    /// <param name="dbContext">Контекст БД.</param>
    /// <param name="logger">Логгер.</param>
    public UnmappedResourceService(AiDbContext dbContext, ILogger<UnmappedResourceService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task UpsertAsync(
        string sourceSystem,
        string sourceContextKey,
        string rawResource,
        long occurrencesDelta,
        string? suggestedEmployeeRowId,
        float? suggestedConfidence,
        IdentityMatchMethod? suggestedMethod,
        CancellationToken cancellationToken)
    {
        // A delta below one is raised to one, so 0 or -5 still records one hit, while 3 records
        // three.
        long delta = occurrencesDelta < 1 ? 1 : occurrencesDelta;
        // Update first. An existing row gets the hit added; a new row is inserted only when none
        // matches this source system, context key and raw resource.
        if (await IncrementAsync(
                sourceSystem, sourceContextKey, rawResource, delta,
                suggestedEmployeeRowId, suggestedConfidence, suggestedMethod, cancellationToken) > 0)
        {
            return;
        }

        // One timestamp serves FirstSeenAt, LastSeenAt and CreatedAt, so a new row starts with
        // equal times; CreatedAt takes the UTC DateTime form.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        UnmappedResource entity = new()
        {
            SourceSystem = sourceSystem,
            SourceContextKey = sourceContextKey,
            RawResource = rawResource,
            Occurrences = delta,
            FirstSeenAt = now,
            LastSeenAt = now,
            SuggestedEmployeeRowId = suggestedEmployeeRowId,
            SuggestedConfidence = suggestedConfidence,
            SuggestedMethod = suggestedMethod,
            CreatedAt = now.UtcDateTime,
        };

        // Between the update that found no row and this insert, another caller may have inserted
        // the same key; PostgreSQL then reports SQLSTATE 23505, which is the only error handled
        // here.
        try
        {
            _dbContext.UnmappedResources.Add(entity);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.InnerException is PostgresException
                                                  {
                                                      SqlState: PostgresErrorCodes.UniqueViolation,
                                                  })
        {
            _logger.LogDebug(
                "UnmappedResource UNIQUE-race (23505): {SourceSystem}/{SourceContextKey}",
                sourceSystem,
                sourceContextKey);
            // The rejected entity stays tracked as Added, so detaching it keeps a later
            // SaveChangesAsync on the same context from trying the insert again.
            _dbContext.Entry(entity).State = EntityState.Detached;

            int updated = await IncrementAsync(
                sourceSystem, sourceContextKey, rawResource, delta,
                suggestedEmployeeRowId, suggestedConfidence, suggestedMethod, cancellationToken);
            if (updated == 0)
            {
                // If the retried update still finds no row, the original unique-violation
                // exception is rethrown.
                throw;
            }
        }
    }

    /// <inheritdoc />
    public async Task MarkResolvedAsync(
        string sourceSystem,
        string sourceContextKey,
        string rawResource,
        CancellationToken cancellationToken)
    {
        // Does nothing when the row is missing or already resolved, so repeated calls keep the
        // first ResolvedAt.
        UnmappedResource? existing = await FindAsync(sourceSystem, sourceContextKey, rawResource, cancellationToken);
        if (existing is null || existing.ResolvedAt.HasValue)
        {
            return;
        }

        existing.ResolvedAt = DateTimeOffset.UtcNow;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<UnmappedResource>> ListPendingAsync(int take, CancellationToken cancellationToken)
    {
        // Unresolved rows with the most hits come first, and ties go to the most recent
        // LastSeenAt; for example, of two rows with 5 hits the one seen later is listed first, and
        // take caps how many rows are returned.
        return await _dbContext.UnmappedResources
            .Where(resource => resource.ResolvedAt == null)
            .OrderByDescending(resource => resource.Occurrences)
            .ThenByDescending(resource => resource.LastSeenAt)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public Task<UnmappedResource?> GetByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        return _dbContext.UnmappedResources
            .FirstOrDefaultAsync(resource => resource.Id == id, cancellationToken);
    }

    /// <inheritdoc />
    public Task<int> CountPendingAsync(CancellationToken cancellationToken)
    {
        return _dbContext.UnmappedResources
            .Where(resource => resource.ResolvedAt == null)
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Filters on exact equality of all three key columns; FindAsync and IncrementAsync share this
    /// filter, so the lookup and the update address the same row.
    /// </summary>
    private IQueryable<UnmappedResource> Matching(
        string sourceSystem,
        string sourceContextKey,
        string rawResource)
    {
        return _dbContext.UnmappedResources
            .Where(resource => resource.SourceSystem == sourceSystem
                               && resource.SourceContextKey == sourceContextKey
                               && resource.RawResource == rawResource);
    }

    private Task<UnmappedResource?> FindAsync(
        string sourceSystem,
        string sourceContextKey,
        string rawResource,
        CancellationToken cancellationToken)
    {
        return Matching(sourceSystem, sourceContextKey, rawResource).FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the hit in a single UPDATE so concurrent callers never overwrite each other's count.
    /// </summary>
    private Task<int> IncrementAsync(
        string sourceSystem,
        string sourceContextKey,
        string rawResource,
        long delta,
        string? suggestedEmployeeRowId,
        float? suggestedConfidence,
        IdentityMatchMethod? suggestedMethod,
        CancellationToken cancellationToken)
    {
        // The whole change runs in the database and returns the number of rows updated, which
        // UpsertAsync uses to decide between stopping and inserting. The counter and LastSeenAt
        // change on every matching row, resolved or not. The suggestion columns are replaced only
        // when an employee row id was passed and the row is still unresolved; otherwise they keep
        // their values, so a null suggestion leaves an earlier one in place.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool hasSuggestion = suggestedEmployeeRowId is not null;
        return Matching(sourceSystem, sourceContextKey, rawResource)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(r => r.Occurrences, r => r.Occurrences + delta)
                    .SetProperty(r => r.LastSeenAt, now)
                    .SetProperty(
                        r => r.SuggestedEmployeeRowId,
                        r => hasSuggestion && r.ResolvedAt == null ? suggestedEmployeeRowId : r.SuggestedEmployeeRowId)
                    .SetProperty(
                        r => r.SuggestedConfidence,
                        r => hasSuggestion && r.ResolvedAt == null ? suggestedConfidence : r.SuggestedConfidence)
                    .SetProperty(
                        r => r.SuggestedMethod,
                        r => hasSuggestion && r.ResolvedAt == null ? suggestedMethod : r.SuggestedMethod),
                cancellationToken);
    }
}
