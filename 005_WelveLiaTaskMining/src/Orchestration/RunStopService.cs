using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// The manual stop action for the active Task Mining run.
/// </summary>
public class RunStopService
{
    /// <summary>The recorded <see cref="TaskMiningRun.ErrorText"/> of a manually stopped run.</summary>
    public const string StoppedCode = "processing_stopped";

    /// <summary>
    /// The recorded <see cref="TaskMiningRun.ErrorText"/> of an active-run row closed because no job
    /// exists for it.
    /// </summary>
    private const string StaleRunCode = "processing_stopped";

    private readonly TaskMiningDbContext _context;
    private readonly IRunJobCanceller _jobCanceller;
    private readonly ILogger<RunStopService> _logger;

    public RunStopService(TaskMiningDbContext context, IRunJobCanceller jobCanceller, ILogger<RunStopService> logger)
    {
        _context = context;
        _jobCanceller = jobCanceller;
        _logger = logger;
    }

    /// <summary>
    /// Stops the latest queued or running run. Live run jobs get a stop request via
    /// <see cref="IRunJobCanceller"/>; when there is no job to signal, the row is closed straight
    /// away as stopped.
    /// </summary>
    public async Task<StopRunOutcome> StopActiveRunAsync(CancellationToken cancellationToken)
    {
        // Only the newest active run, by highest Id, is handled; any older Queued or Running rows
        // stay as they are.
        var run = await _context.Runs
            .Where(item => item.Status == RunStatus.Queued || item.Status == RunStatus.Running)
            .OrderByDescending(item => item.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (run is null)
        {
            return StopRunOutcome.NoActiveRun;
        }

        // When a job was signalled, the row is not changed here and keeps its Queued or Running
        // status.
        if (_jobCanceller.CancelRunJobs())
        {
            _logger.LogInformation("TaskMining: джобы прогона сняты, прогон {RunId} останавливается.", run.Id);
            return StopRunOutcome.StopRequested;
        }

        // Cancelled makes RunErrorCodes.Read report processing_stopped whatever ErrorText holds.
        run.Status = RunStatus.Cancelled;
        run.ErrorText = StaleRunCode;
        run.FinishedAt = DateTime.UtcNow;
        // A cancelled token can stop this save, leaving the row Queued or Running.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("TaskMining: прогон {RunId} числился активным, но джоба для него нет — строка закрыта как остановленная.", run.Id);
        return StopRunOutcome.StaleRunClosed;
    }
}
