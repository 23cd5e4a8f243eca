/*
 * Queues a Hangfire background job that runs BI export generation for one export ID, with no
 * cancellation token.
 */
namespace WelveLia.Infrastructure.Ai.BiExports;

using Hangfire;

using WelveLia.Infrastructure.BackgroundJobs;

public sealed class HangfireBiExportJobScheduler(IBackgroundJobClient client) : IBiExportJobScheduler
{
    public void EnqueueGeneration(Guid exportId)
        => client.Enqueue<BiExportGenerationJob>(job => job.RunAsync(exportId, CancellationToken.None));
}
