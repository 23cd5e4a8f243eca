/*
 * Sends PMM export job status updates to SignalR clients joined to a per-job group on ActionHub.
 * Progress calls pass the caller's status and percentage through, while the completed, failed and
 * cancelled calls fix the status and report 100. Every public method goes through one private
 * sender, which builds the group name from the job id, sends a status payload and logs any send
 * failure instead of rethrowing it.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

using WelveLia.Common;
using WelveLia.Hubs;

namespace WelveLia.Services.ProcessModeling.Map.Export.Implementations
{
    /// <summary>
    /// Publishes lifecycle status notifications for PMM export jobs via SignalR.
    /// </summary>
    public sealed class PmmExportNotificationPublisher : IPmmExportNotificationPublisher
    {
        private readonly IHubContext<ActionHub> _hubContext;
        private readonly ILogger<PmmExportNotificationPublisher> _logger;
        /// <summary>
        /// Reported for all three end states, failed and cancelled included, not only completed.
        /// </summary>
        private const int CompletedProgress = 100;

        public PmmExportNotificationPublisher(IHubContext<ActionHub> hubContext, ILogger<PmmExportNotificationPublisher> logger)
        {
            _hubContext = hubContext;
            _logger = logger;
        }

        /// <summary>
        /// Status and progress are forwarded unchanged, with no range check on progress.
        /// </summary>
        public async Task PublishProgressAsync(Guid jobId, ExportPmmJobStatus status, int progress, CancellationToken cancellationToken = default)
        {
            await PublishAsync(jobId, status, progress, cancellationToken);
        }

        public async Task PublishCompletedAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            await PublishAsync(jobId, ExportPmmJobStatus.Completed, CompletedProgress, cancellationToken);
        }

        public async Task PublishFailedAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            await PublishAsync(jobId, ExportPmmJobStatus.Failed, CompletedProgress, cancellationToken);
        }

        public async Task PublishCancelledAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            await PublishAsync(jobId, ExportPmmJobStatus.Cancelled, CompletedProgress, cancellationToken);
        }

        /// <summary>
        /// Shared by every public method, so all status messages use the same group, method name
        /// and payload shape.
        /// </summary>
        private async Task PublishAsync(Guid jobId, ExportPmmJobStatus status, int progress, CancellationToken cancellationToken)
        {
            // Built from the job id string, so only clients in that job's group receive the
            // message.
            var groupName = ActionHubConstants.GroupNames.MapPmmExportJobById(jobId.ToString());
            try
            {
                // Clients must handle the "onMapPmmExportStatus" method, which carries the job id,
                // status and progress.
                await _hubContext.Clients.Group(groupName).SendAsync("onMapPmmExportStatus", new MapPmmExportStatusPayload(jobId, status, progress), cancellationToken);
            }
            catch (Exception exception)
            {
                // Every exception, cancellation included, is logged with the status and job id and
                // then swallowed, so the caller never learns that delivery failed.
                _logger.LogError(exception, "Failed to publish {Status} for PMM export job {JobId}", status.ToString(), jobId);
            }
        }
    }
}
