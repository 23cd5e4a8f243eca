using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.BiExports;

/// <summary>
/// Множество источников выгрузки процесса: всегда только Completed-источники. Running не
/// фингерпринтируется. Общий резолвер для генератора и gate BI/Ask.
/// </summary>
public sealed class BiExportSources
{
    private readonly AiDbContext dbContext;

    public BiExportSources(AiDbContext dbContext)
    {
        this.dbContext = dbContext;
    }

    /// <summary>
    /// This uses the same filter as FingerprintAsync, so both answer for the same definition of
    /// which jobs count.
    /// </summary>
    public async Task<bool> AnyAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        return await Completed(businessProcessId)
            .AnyAsync(cancellationToken);
    }

    /// <summary>
    /// При отсутствии завершённых источников возвращает отпечаток пустого набора — это
    /// нормальный текущий отпечаток, а не ошибка.
    /// </summary>
    public async Task<string> FingerprintAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        // A Completed job without CompletedAt falls back to CreatedAt, so every source still
        // contributes a timestamp to the fingerprint.
        IEnumerable<CompletedIngestionSource> sources = await Completed(businessProcessId)
            .Select(job => new CompletedIngestionSource(
                job.Id, job.CompletedAt ?? job.CreatedAt))
            .ToListAsync(cancellationToken);

        return BiExportFingerprint.Compute(sources);
    }

    /// <summary>
    /// This is a read-only query with no tracking, because the rows are only projected or checked
    /// for existence.
    /// </summary>
    private IQueryable<IngestionJob> Completed(Guid businessProcessId)
    {
        return dbContext.IngestionJobs.AsNoTracking()
            .Where(job => job.BusinessProcessId == businessProcessId
                && job.Status == IngestionStatus.Completed);
    }
}
