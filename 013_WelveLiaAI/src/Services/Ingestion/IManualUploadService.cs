/*
 * Takes an uploaded file for a business process and user and either queues it or runs it at once,
 * returning a job snapshot. PreviewAsync needs only the stream and file name.
 */
namespace WelveLia.AI.Services.Ingestion;

public interface IManualUploadService
{
    Task<IngestionJobSnapshot> EnqueueAsync(
        Stream fileStream,
        string fileName,
        Guid businessProcessId,
        IngestionJobRequest request,
        Guid userId,
        CancellationToken cancellationToken);
    Task<IngestionJobSnapshot> RunNowAsync(
        Stream fileStream,
        string fileName,
        Guid businessProcessId,
        IngestionJobRequest request,
        Guid userId,
        CancellationToken cancellationToken);

    Task<ManualUploadPreview> PreviewAsync(
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default);
}
