/*
 * Creates comparison contexts for a business process and keeps the ordered list of process
 * snapshots that belong to each. CreateAsync saves a context with no snapshots. AddSnapshotAsync
 * appends a snapshot link at the next position and ignores one that is already present, including
 * one inserted concurrently. GetSnapshotIdsAsync returns the linked snapshot ids in position
 * order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison;

/// <summary>Создание контекстов сравнения и состав сравнения (снапшоты + порядок).</summary>
public sealed class ComparisonContextService
{
    private readonly AiDbContext _dbContext;
    private readonly ILogger<ComparisonContextService> _logger;

    public ComparisonContextService(AiDbContext dbContext, ILogger<ComparisonContextService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>Создаёт пустое сравнение; conversationId привязывает его к чату, если сравнение возникло из него.</summary>
    public async Task<ComparisonContext> CreateAsync(
        Guid businessProcessId,
        string title,
        Guid? conversationId,
        CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var comparison = new ComparisonContext
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = businessProcessId,
            Title = title,
            ConversationId = conversationId,
            ResolutionLevel = ComparisonResolutionLevel.Activities,
            CreatedAt = now,
            UpdatedAt = now
        };
        _dbContext.ComparisonContexts.Add(comparison);
        // The context is saved immediately, so the returned object already exists in the database.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("ComparisonContext создан: {Id} '{Title}'", comparison.Id, title);

        return comparison;
    }

    /// <summary>Добавляет снапшот в состав сравнения (идемпотентно); позиция — следующая по порядку.</summary>
    public async Task AddSnapshotAsync(Guid comparisonId, Guid snapshotId, CancellationToken cancellationToken)
    {
        // This early check makes repeated calls with the same pair do nothing.
        var alreadyAdded = await _dbContext.ComparisonSnapshots.AnyAsync(
            link => link.ComparisonContextId == comparisonId && link.ProcessSnapshotId == snapshotId,
            cancellationToken);
        if (alreadyAdded)
        {
            return;
        }

        // Casting to int? makes MaxAsync return null for an empty comparison instead of throwing,
        // so positions start at 0; existing positions 0 and 1 give 2.
        var maxPosition = await _dbContext.ComparisonSnapshots
            .Where(link => link.ComparisonContextId == comparisonId)
            .MaxAsync(link => (int?)link.Position, cancellationToken);

        var entry = _dbContext.ComparisonSnapshots.Add(new ComparisonSnapshot
        {
            Id = Guid.NewGuid(),
            ComparisonContextId = comparisonId,
            ProcessSnapshotId = snapshotId,
            Position = (maxPosition ?? -1) + 1,
            AddedAt = DateTime.UtcNow
        });

        // A failed insert is logged and swallowed only when the same link is already stored; any
        // other failure reaches the caller.
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Detaching drops the failed insert so later saves on this context do not try it
            // again.
            entry.State = EntityState.Detached;
            var addedConcurrently = await _dbContext.ComparisonSnapshots.AnyAsync(
                link => link.ComparisonContextId == comparisonId && link.ProcessSnapshotId == snapshotId,
                cancellationToken);
            if (!addedConcurrently)
            {
                // Any failure not explained by an already stored link is rethrown unchanged.
                throw;
            }
            // параллельное добавление того же снапшота — проигравший остаётся безвредным
            _logger.LogWarning("ComparisonContextService: дубль снапшота {SnapshotId} в сравнении {ComparisonId} отклонён", snapshotId, comparisonId);
        }
    }

    public async Task<IReadOnlyList<Guid>> GetSnapshotIdsAsync(Guid comparisonId, CancellationToken cancellationToken)
    {
        // Ordering by Position returns snapshots in the order they were added; an id with no links
        // gives an empty list.
        return await _dbContext.ComparisonSnapshots
            .Where(link => link.ComparisonContextId == comparisonId)
            .OrderBy(link => link.Position)
            .Select(link => link.ProcessSnapshotId)
            .ToListAsync(cancellationToken);
    }
}
