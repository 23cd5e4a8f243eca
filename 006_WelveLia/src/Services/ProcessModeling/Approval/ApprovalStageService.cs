using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Service for managing approval stage operations.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="ApprovalStageService"/> class.
/// </remarks>
public class ApprovalStageService (
    IDateTimeProvider timeProvider,
    ILogger<ApprovalStageService> logger,
    IApprovalHistoryService historyService,
    IApprovalNotificationService notificationService)
  : IApprovalStageService
{
  /// <summary>
  /// Starts the next stage after the specified stage completes.
  /// </summary>
  /// <param name="process">The approval process.</param>
  /// <param name="previousStage">The stage that was just completed.</param>
  /// <param name="userId">The ID of the user who initiated this action.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  /// <returns>The newly scheduled stage run.</returns>
  public async Task<ApprovalStageRun> StartNextStageAsync(ApprovalProcess process, ApprovalStageRun previousStage, Guid userId, CancellationToken cancellationToken)
  {
    // A null previous stage skips the last-stage check.
    if (previousStage != null)
    {
      var orderedStages = process.StageRuns.OrderBy(s => s.Order).ToList();
      // If previousStage is not in StageRuns, the index is -1 and the check passes.
      var currentStageIndex = orderedStages.IndexOf(previousStage);
      
      if (currentStageIndex >= orderedStages.Count - 1)
      {
        // The message shows a 1-based position; for example, index 2 of 3 stages reads "(3) ...
        // out of 3".
        throw new InvalidOperationException($"The current stage ({currentStageIndex + 1}) is the last one out of {orderedStages.Count}, and no further stages can be started.");
      }
    }

    // The stage started is whatever the process reports as current at this time, not the one after
    // the index computed above.
    var currentStage = process.GetCurrentStageRun(timeProvider.UtcNow);

    var stagePayload = new StageStartedPayload(
        stageName: currentStage.StageName,
        stageNumber: (int)currentStage.Order);

    // The history entry is written before approvers are notified, with Guid.Empty as the actor
    // rather than userId.
    await historyService.AddHistoryAsync(process, ApprovalHistoryActionType.StageStarted, stagePayload, Guid.Empty, null, cancellationToken);

    await notificationService.NotifyApproversForCurrentStageAsync(process, currentStage, userId, cancellationToken);

    return currentStage;
  }

  /// <summary>
  /// Checks if the current stage is the last one in the process.
  /// </summary>
  public bool IsLastStage(ApprovalProcess process, ApprovalStageRun currentStage)
  {
    // With no stage runs, IndexOf returns -1 and Count - 1 is also -1, so the result is true.
    var orderedStages = process.StageRuns.OrderBy(s => s.Order).ToList();
    var currentIndex = orderedStages.IndexOf(currentStage);
    return currentIndex == orderedStages.Count - 1;
  }

  /// <summary>
  /// Determines whether the approver is the last one in the sequential queue at the current stage.
  /// </summary>
  /// <param name="stageRun">The current stage.</param>
  /// <returns>The success of the check.</returns>
  public bool IsLastApproverInSequential(ApprovalStageRun stageRun)
  {
    // This is true when every approver has responded, and also when there are no approvers.
    return stageRun.Approvers.All(a => a.HasApproved != null);
  }
}
