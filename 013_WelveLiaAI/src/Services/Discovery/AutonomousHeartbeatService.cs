/*
 * Starts scheduled discovery runs. TickAsync finds every business process that has at least one
 * completed ingestion job. For each one, EvaluateAndRunAsync gathers three facts: whether a
 * discovery run is still running, when discovery last finished, and which completed ingestion is
 * the newest. It passes these to HeartbeatDecision.Evaluate and starts discovery from that newest
 * ingestion when the decision allows it. Processes are handled one after another on the shared
 * DbContext, and an exception for one process is logged without stopping the others.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Discovery;

public sealed class AutonomousHeartbeatService
{
    /// <summary>
    /// Passed to HeartbeatDecision.Evaluate as the staleness window for every business process.
    /// </summary>
    private static readonly TimeSpan Staleness = TimeSpan.FromHours(24);
    private readonly AiDbContext _dbContext;
    private readonly IDiscoveryLauncher _discoveryLauncher;
    private readonly ILogger<AutonomousHeartbeatService> _logger;

    public AutonomousHeartbeatService(AiDbContext dbContext, IDiscoveryLauncher discoveryLauncher,
        ILogger<AutonomousHeartbeatService> logger)
    {
        _dbContext = dbContext;
        _discoveryLauncher = discoveryLauncher;
        _logger = logger;
    }

    public async Task TickAsync(CancellationToken cancellationToken)
    {
        // Бизнес-процессы с завершённой загрузкой данных — кандидаты на автономный запуск.
        var businessProcessIds = await _dbContext.IngestionJobs
            .Where(job => job.Status == IngestionJobStatus.Completed && job.CompletedAt != null)
            .GroupBy(job => job.BusinessProcessId)
            .Select(group => group.Key)
            .ToListAsync(cancellationToken);

        // The time is captured once, so every process in this tick is judged against the same
        // instant.
        var now = DateTime.UtcNow;
        foreach (var businessProcessId in businessProcessIds)
        {
            // Each process runs in its own try block, so a failure for one process does not skip
            // the processes after it in the list.
            try
            {
                await EvaluateAndRunAsync(businessProcessId, now, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AutonomousHeartbeat: сбой обработки BusinessProcessId={BusinessProcessId}", businessProcessId);
            }
        }
    }

    private async Task EvaluateAndRunAsync(Guid businessProcessId, DateTime now, CancellationToken cancellationToken)
    {
        // A run counts as active only when its status is exactly the string "Running".
        var discoveryRunning = await _dbContext.DiscoveryPipelineRuns
            .AnyAsync(run => run.BusinessProcessId == businessProcessId && run.Status == "Running", cancellationToken);

        // The cast to DateTime? makes MaxAsync return null when the process has no finished run,
        // instead of throwing on an empty sequence.
        var lastDiscoveryAt = await _dbContext.DiscoveryPipelineRuns
            .Where(run => run.BusinessProcessId == businessProcessId && run.CompletedAt != null)
            .MaxAsync(run => (DateTime?)run.CompletedAt, cancellationToken);

        // Sorting by CompletedAt descending means the first row is the most recently finished
        // ingestion job, and discovery is launched from that job.
        var latestReadyIngest = await _dbContext.IngestionJobs
            .Where(job => job.BusinessProcessId == businessProcessId
                          && job.Status == IngestionJobStatus.Completed
                          && job.CompletedAt != null)
            .OrderByDescending(job => job.CompletedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var decision = HeartbeatDecision.Evaluate(
            discoveryRunning, latestReadyIngest?.CompletedAt, lastDiscoveryAt, now, Staleness);

        // The null check on latestReadyIngest also guards the Id and ProcessName reads in the
        // launch call below.
        if (!decision.ShouldRun || latestReadyIngest == null)
        {
            _logger.LogDebug(
                "AutonomousHeartbeat: BusinessProcessId={BusinessProcessId} — skip ({Reason})",
                businessProcessId, decision.Reason);
            return;
        }

        _logger.LogInformation(
            "AutonomousHeartbeat: запуск discovery BusinessProcessId={BusinessProcessId} IngestionJob={JobId} причина=«{Reason}»",
            businessProcessId, latestReadyIngest.Id, decision.Reason);

        // Marks the launch as scheduled, with the scheduler as the actor rather than a user.
        await _discoveryLauncher.StartDiscoveryFromIngestionAsync(
            latestReadyIngest.Id, businessProcessId, SystemActorIds.Scheduler,
            DiscoveryTriggerSource.Scheduled, latestReadyIngest.ProcessName, cancellationToken);
    }
}
