using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Domain.ProcessModeling.Interfaces;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Service for managing publication and version operations for approval processes.
/// </summary>
public class ApprovalPublicationService : IApprovalPublicationService
{
  #region Fields

  private IMergeService _mergeService;
  private IBranchService _branchService;
  private IPublishedVersionRepository _publishedVersionRepository;
  private IBranchMetadataStore _branchMetadataStore;
  private ISignalRNotificationService _signalRService;
  private IUserQueryService _userQueryService;
  private ILogger<ApprovalPublicationService> _logger;

  #endregion

  #region Constructor

  /// <summary>
  /// Initializes a new instance of the <see cref="ApprovalPublicationService"/> class.
  /// </summary>
  public ApprovalPublicationService(
      IMergeService mergeService,
      IBranchService branchService,
      IPublishedVersionRepository publishedVersionRepository,
      IBranchMetadataStore branchMetadataStore,
      ISignalRNotificationService signalRService,
      IUserQueryService userQueryService,
      ILogger<ApprovalPublicationService> logger)
  {
    _mergeService = mergeService;
    _branchService = branchService;
    _publishedVersionRepository = publishedVersionRepository;
    _branchMetadataStore = branchMetadataStore;
    _signalRService = signalRService;
    _userQueryService = userQueryService;
    _logger = logger;
  }

  #endregion

  #region Methods

  /// <summary>
  /// Publishes a map version when an approval process is fully approved.
  /// Automatically publishes the draft branch associated with the approval (ApprovalBranchId).
  /// If ApprovalBranchId is not set, publishes the latest draft branch for the map.
  /// </summary>
  public async Task PublishMapVersionOnApprovalAsync(Guid mapId, Guid? approvalBranchId, Guid userId, CancellationToken cancellationToken)
  {
    // When no approval branch is given, the latest draft of the map is published instead.
    var branchId = approvalBranchId ?? await _branchMetadataStore.GetLatestDraftBranchIdAsync(mapId, cancellationToken);

    // If there is no draft either, the method returns without publishing, cleaning up or
    // notifying.
    if (!branchId.HasValue)
    {
      _logger.LogWarning("No branch found to publish for MapId {MapId}", mapId);
      return;
    }

    _logger.LogInformation("Publishing branch {BranchId} for MapId {MapId} (ApprovalBranchId={ApprovalBranchId})", branchId, mapId, approvalBranchId);

    // The source branch is archived by the publish. Any exception here propagates, so cleanup and
    // notification run only after a successful publish.
    var publishResult = await _mergeService.PublishDraftAsync(
        mapId,
        branchId.Value,
        userId,
        isApproved: true,
        cancellationToken);

    _logger.LogInformation(
        "Successfully published version {Version} for MapId {MapId} on approval completion",
        publishResult.NewPublishedVersionNumber, mapId);

    // Delete non-delivered draft branches after successful publication
    var deletedBranchesCount = await _branchMetadataStore.SoftDeleteAllDraftBranchesAsync(mapId, userId, publishResult.TargetBranchId, cancellationToken);
    _logger.LogInformation("Cleaned up {DeletedCount} draft branches for MapId {MapId} after approval publish", deletedBranchesCount, mapId);

    // Send SignalR notification: BPM version was published via approval workflow.
    try
    {
      // "System" is used when the user id is empty, the user is not found, or the user has no
      // display name.
      var publishedBy = "System";

      if (userId != Guid.Empty)
      {
        var user = await _userQueryService.GetShortUserByIdAsync(userId.ToString(), cancellationToken);
        publishedBy = user?.DisplayName ?? "System";
      }

      await _signalRService.VersionPublishedEvent(
          mapId,
          publishResult.TargetBranchId,
          publishResult.NewPublishedVersionNumber,
          userId,
          publishedBy,
          cancellationToken);

      _logger.LogInformation(
          "Sent VersionPublished SignalR event for MapId {MapId}, BranchId {BranchId}",
          mapId, publishResult.TargetBranchId);
    }
    catch (Exception ex)
    {
      // A notification failure is logged and swallowed. The publish and draft cleanup above are
      // already done and stay in place.
      _logger.LogError(ex, "Failed to send VersionPublished SignalR event for MapId {MapId}", mapId);
    }
  }

  /// <summary>
  /// Creates a new draft branch when a map is returned to editing (ReturnedFromApproving status).
  /// The new draft is created from the latest published version.
  /// </summary>
  public async Task CreateNewDraftOnReturnToEditingAsync(Guid mapId, Guid userId, Guid? parentBranchId, CancellationToken cancellationToken)
  {
    _logger.LogInformation("Creating new draft on return to editing for MapId {MapId}, ParentBranchId={ParentBranchId}", mapId, parentBranchId);

    // Get the published version to find the source branch
    // Use GetBySourceBranchIdAsync to ensure we get the correct published version for the specific branch
    WelveLia.Domain.ProcessModeling.Events.PublishedVersionEntity? latestPublished;
    // With a parent branch, the published version is matched by the branch it was published from.
    // Otherwise the highest published version number of the map is used.
    if (parentBranchId.HasValue)
    {
      latestPublished = await _publishedVersionRepository.GetBySourceBranchIdAsync(mapId, parentBranchId.Value, cancellationToken);
    }
    else
    {
      var latestVersionNumber = await _publishedVersionRepository.GetLatestPublishedVersionNumberAsync(mapId, cancellationToken);
      latestPublished = await _publishedVersionRepository.GetByPublishedVersionNumberAsync(mapId, latestVersionNumber, cancellationToken);
    }

    // If no published version matches, no draft is created and no exception is thrown.
    if (latestPublished == null)
    {
      _logger.LogWarning(
          "No published version found for MapId {MapId}, ParentBranchId={ParentBranchId}, cannot create draft",
          mapId, parentBranchId);
      return;
    }

    // The new draft forks from this branch at this main-stream version, so it starts from the
    // published state.
    var sourceBranchId = latestPublished.SourceBranchId;
    var mainStreamVersion = latestPublished.MainStreamVersion;

    // Create a new draft branch from the latest published version
    var newDraft = await _branchService.ForkAsync(
        mapId,
        fromBranchId: sourceBranchId,
        atVersion: mainStreamVersion,
        newBranchName: "Draft",
        default(Guid),
        isAgeementEnabled: true,
        userId,
        cancellationToken);

    _logger.LogInformation(
        "Created new draft branch {NewBranchId} for MapId {MapId} from branch {SourceBranchId}",
        newDraft.Id, mapId, sourceBranchId);
  }

  /// <summary>
  /// Deletes scheduled jobs for the specified process.
  /// </summary>
  public async Task DeleteScheduledJobsAsync(Guid processId, string methodName, Type scheduledJobOwnerType, Guid? stageRunId = null)
  {
    // This uses the global Hangfire storage, which must be configured before the call.
    var monitor = Hangfire.JobStorage.Current.GetMonitoringApi();
    // All scheduled jobs are read in one page, from 0 to int.MaxValue, and held in memory.
    var scheduled = monitor.ScheduledJobs(0, int.MaxValue);

    foreach (var job in scheduled)
    {
      var jobId = job.Key;
      var invocationData = job.Value.Job;

      // A job must match both the method name and the exact declaring type. A method declared on a
      // base type therefore does not match a derived owner type.
      if (invocationData?.Method?.Name != methodName)
        continue;

      // Checking that the method belongs to the given owner type
      if (invocationData.Method.DeclaringType != scheduledJobOwnerType)
        continue;

      // Checking parameters (ProcessId)
      if (invocationData.Args is not null && invocationData.Args.Count > 0)
      {
        // Only jobs whose first argument is a Guid equal to processId are deleted. Jobs with no
        // arguments or a non-Guid first argument are always kept.
        var arg = invocationData.Args[0];

        // Only Guid parameters are matched
        if (arg is Guid argGuid)
        {
          if (argGuid != processId)
            continue;

          // When stageRunId is given, the second argument must also be that Guid. Without it,
          // every matching job of the process is deleted, whatever its stage.
          if (stageRunId.HasValue)
          {
            if (invocationData.Args.Count < 2)
              continue;

            var secondArg = invocationData.Args[1];
            if (secondArg is not Guid stageGuid || stageGuid != stageRunId.Value)
              continue;
          }

          // If the process has matched - delete the task
          BackgroundJob.Delete(jobId);
          _logger.LogInformation(
              "Удалена запланированная задача JobId={JobId} для процесса ProcessId={ProcessId}, StageRunId={StageRunId}",
              jobId, processId, stageRunId);
        }
      }
    }

    // Nothing here is awaited; this only satisfies the async signature.
    await Task.CompletedTask;
  }
  #endregion
}
