/*
 * Interface for ingestion jobs. A job is created either directly or for a file already saved to
 * the spool, then fed events in numbered batches. Jobs can be cancelled, fetched, found by content
 * hash, and deleted one at a time or for a whole process.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

public interface IIngestionService
{
    Task<IngestionJobResult> CreateJobAsync(CreateIngestionJobRequest request, CancellationToken cancellationToken);

    // Создаёт задачу инжеста для файла, уже сохранённого в спул.
    Task<Guid> CreateUploadJobAsync(
        CreateIngestionJobRequest request,
        IngestionJobRequest uploadRequest,
        SpoolEntry spool,
        IngestionStatus initialStatus,
        CancellationToken cancellationToken);

    /// <summary>
    /// batchSeq numbers each batch within the job, and isFinal marks the last one. Metadata may be
    /// null.
    /// </summary>
    Task<BatchResult> AcceptBatchAsync(
        Guid jobId,
        int batchSeq,
        IReadOnlyList<IngestionEventDto> events,
        bool isFinal,
        BatchMetadataDto? metadata,
        CancellationToken cancellationToken);
    Task CancelAsync(Guid jobId, CancellationToken cancellationToken);
    Task<IngestionJob?> GetAsync(Guid jobId, CancellationToken cancellationToken);
    /// <summary>
    /// contentHash may be null. Returns a completed job's id, or null.
    /// </summary>
    Task<Guid?> FindCompletedJobIdByContentHashAsync(Guid businessProcessId, string? contentHash, CancellationToken cancellationToken);
    /// <summary>
    /// excludeJobId, when given, names one job to keep out of the deletion. Returns an int.
    /// </summary>
    Task<int> DeleteJobsByBusinessProcessAsync(Guid businessProcessId, CancellationToken cancellationToken, Guid? excludeJobId = null);

    // Удаление одного лога процесса.
    Task<bool> DeleteJobAsync(Guid businessProcessId, Guid jobId, CancellationToken cancellationToken);
    string DecryptSecret(IngestionJob job);
}
