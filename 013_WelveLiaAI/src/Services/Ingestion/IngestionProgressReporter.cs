using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Writes one ingestion job's stage, progress counters and warnings to its row. Saves are
/// serialized, and read progress is stored at most once a second.
/// </summary>
public sealed class IngestionProgressReporter(
    AiDbContext dbContext,
    IngestionJob job,
    ILogger logger,
    IngestionCancellationRegistry cancellationRegistry,
    CancellationToken shutdown = default) : IDisposable
{
    private static readonly TimeSpan ReadProgressInterval = TimeSpan.FromSeconds(1);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastReadSave = DateTime.MinValue;
    private List<string> _warnings = [];

    public IngestionStage Stage => job.Stage;

    public static async Task<IngestionJobSnapshot> LoadAsync(AiDbContext dbContext, Guid jobId, CancellationToken cancellationToken)
    {
        var job = await dbContext.IngestionJobs.AsNoTracking().FirstOrDefaultAsync(item => item.Id == jobId, cancellationToken);
        return IngestionJobSnapshot.From(job ?? new IngestionJob { Id = jobId });
    }

    public static List<string> DeserializeWarnings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string SerializeWarnings(IEnumerable<string> warnings) => JsonSerializer.Serialize(warnings.Distinct().ToList());

    /// <summary>Replaces the warnings stored with the next save.</summary>
    public void SetWarnings(IEnumerable<string> warnings) => _warnings = warnings.ToList();

    public Task StageAsync(IngestionStage stage, CancellationToken cancellationToken, Action<IngestionJob>? update = null) =>
        SaveAsync(item =>
        {
            item.Stage = stage;
            item.StartedAt ??= DateTime.UtcNow;
            if (item.Status is IngestionStatus.Pending or IngestionStatus.Queued)
                item.Status = IngestionStatus.Running;
            update?.Invoke(item);
        }, cancellationToken);

    public async Task ReadProgressAsync(ParseProgress progress, long? bytesTotal, CancellationToken cancellationToken)
    {
        job.RowsParsed = progress.RowsRead;
        job.SkippedRows = progress.RowsSkipped;
        job.BytesRead = bytesTotal is > 0 ? Math.Min(progress.BytesRead, bytesTotal.Value) : progress.BytesRead;
        job.RowsTotalEstimate = progress.RowsTotal ?? job.RowsTotalEstimate;
        if (DateTime.UtcNow - _lastReadSave < ReadProgressInterval) return;
        _lastReadSave = DateTime.UtcNow;
        await SaveAsync(_ => { }, cancellationToken);
    }

    public Task WritingAsync(long eventsWritten, CancellationToken cancellationToken) =>
        SaveAsync(item => item.EventsWritten = eventsWritten, cancellationToken);

    /// <summary>Applies the final update and returns the stored snapshot; <paramref name="completeRun"/>
    /// also ends the job's registration, so a late cancel request no longer reaches it.</summary>
    public async Task<IngestionJobSnapshot> FinishAsync(Action<IngestionJob> update, bool completeRun, CancellationToken cancellationToken)
    {
        await SaveAsync(update, cancellationToken);
        if (completeRun)
            cancellationRegistry.Complete(job.Id);
        logger.LogDebug("Загрузка {JobId}: {Status}/{Stage}", job.Id, job.Status, job.Stage);
        return IngestionJobSnapshot.From(job);
    }

    private async Task SaveAsync(Action<IngestionJob> update, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown);
        await _gate.WaitAsync(linked.Token);
        try
        {
            if (_warnings.Count > 0)
                job.WarningsJson = SerializeWarnings(_warnings);
            update(job);
            // A warnings list the update wrote itself wins over the reporter's.
            _warnings = DeserializeWarnings(job.WarningsJson);
            job.ProgressUpdatedAt = DateTime.UtcNow;
            await dbContext.SaveChangesAsync(linked.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}
