/*
 * Sends export-job notifications keyed by job id. A progress update carries an ExportPmmJobStatus
 * and an integer progress, and completion, failure and cancellation each have their own method
 * with no payload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.ProcessModeling.Map.Export;

public interface IPmmExportNotificationPublisher
{
    Task PublishProgressAsync(Guid jobId, ExportPmmJobStatus status, int progress, CancellationToken cancellationToken = default);

    Task PublishCompletedAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task PublishFailedAsync(Guid jobId, CancellationToken cancellationToken = default);

    Task PublishCancelledAsync(Guid jobId, CancellationToken cancellationToken = default);
}
