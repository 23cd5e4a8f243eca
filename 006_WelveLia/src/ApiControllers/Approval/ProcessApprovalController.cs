/*
 * Exposes the HTTP endpoints of the process approval workflow: starting an approval, voting,
 * moving to the next state, changing approvers, and reading, editing or removing approval history
 * comments. Access requires the JWT bearer scheme and the CheckBlockedTokens filter. Each endpoint
 * hands the work to an approval service, then notifies connected clients through SignalRService,
 * with the acting user built from the request principal via UserDto. When a start or a vote
 * carries a non-blank comment, a pair of private helpers also turns it into a map comment on the
 * map's latest draft branch and broadcasts it, using the process id as the map id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MapsterMapper;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.InputModels.Approvals;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers.Approval;

/// <summary>
/// Controller class responsible for managing the approval processes in documents.
/// </summary>
[Tags("Process Approval API")]
[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/approval/process/[action]")]
public class ProcessApprovalController : ControllerBase
{
    #region Ctor

    private readonly SignalRService signalRService;
    private readonly IStringLocalizer<SharedResource> localizer;
    private readonly IApprovalProcessService approvalProcessService;
    private readonly IApprovalStartService approvalStartService;
    private readonly IApprovalHistoryService approvalHistoryService;
    private readonly IBranchMetadataStore branchMetadataStore;
    private readonly IPublishedVersionRepository publishedVersionRepository;
    private readonly IMapCommentService mapCommentService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessApprovalController"/> class.
    /// </summary>
    /// <param name="signalRService">SignalR service for real-time communication.</param>
    /// <param name="localizer">Localization service for translating messages.</param>
    /// <param name="approvalProcessService">Service for handling document approval processes.</param>
    /// <param name="approvalStartService">Service for starting the approval process.</param>
    /// <param name="approvalHistoryService">Service for retrieving approval process history and recording votes.</param>
    /// <param name="branchMetadataStore">Store for branch metadata operations.</param>
    /// <param name="publishedVersionRepository">Repository for reading the last published version of a process.</param>
    /// <param name="mapCommentService">Service for creating map comments.</param>
    public ProcessApprovalController(
        SignalRService signalRService,
        IStringLocalizer<SharedResource> localizer,
        IApprovalProcessService approvalProcessService,
        IApprovalStartService approvalStartService,
        IApprovalHistoryService approvalHistoryService,
        IBranchMetadataStore branchMetadataStore,
        IPublishedVersionRepository publishedVersionRepository,
        IMapCommentService mapCommentService)
    {
        this.signalRService = signalRService;
        this.localizer = localizer;
        this.approvalProcessService = approvalProcessService;
        this.approvalStartService = approvalStartService;
        this.approvalHistoryService = approvalHistoryService;
        this.branchMetadataStore = branchMetadataStore;
        this.publishedVersionRepository = publishedVersionRepository;
        this.mapCommentService = mapCommentService;
    }

    #endregion

    #region Endpoints

    /// <summary>
    /// Starts the approval process for a specific document.
    /// </summary>
    /// <param name="request">DTO containing the ID of the document to be approved by users.</param>
    /// <param name="cancellationToken">Represents the cancellation token.</param>
    /// <returns>Returns a success response if the approval process is started successfully; otherwise, returns an appropriate error status.</returns>
    [HttpPost]
    [ActionName("start-approval")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> StartApproval(
        [FromBody] StartApprovalRequestDto request,
        CancellationToken cancellationToken)
    {
        // The service runs first. If it throws, no event or comment is produced and the exception
        // leaves the action.
        await approvalStartService
            .StartApprovalAsync(
                request,
                new UserDto(User),
                cancellationToken);

        // A null, empty or whitespace comment skips both steps. The approval-comment event goes
        // out before, and regardless of, the map comment, which the helper skips when the map has
        // no draft branch.
        if (!string.IsNullOrWhiteSpace(request.Comment))
        {
            await signalRService.ApprovalCommentCreatedEvent(request.ProcessId, cancellationToken);
            await CreateMapCommentFromApprovalAsync(
                request.ProcessId,
                request.Comment,
                ApprovalHistoryActionType.ApprovalStarted,
                null,
                cancellationToken);
        }

        return Ok(new SuccessResponse(
            localizer["ProcessSentForApproval"],
            request.ProcessId));
    }

    /// <summary>
    /// Gets an approval history for the specified document ID.
    /// </summary>
    /// <param name="processId">The document ID to get history for.</param>
    /// <param name="cancellationToken">Represents the cancellation token.</param>
    /// <returns>Returns <see cref="StatusCodes.Status200OK"/> containing the approval history.</returns>
    [HttpGet("{processId}")]
    [ActionName("history")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> GetHistory(
        Guid processId,
        CancellationToken cancellationToken)
    {
        // The id is the route segment after the action, as in .../history/{processId}, and the
        // service result is returned unchanged.
        var history = await approvalHistoryService.GetProcessHistoryAsync(processId, cancellationToken);
        return Ok(history);
    }

    /// <summary>
    /// Gets approval comments for a map.
    /// </summary>
    [HttpGet]
    [ActionName("approval-comments")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetApprovalComments(
        Guid mapId,
        CancellationToken cancelToken)
    {
        // mapId has no route segment, so on an ApiController this simple type binds from the query
        // string, as in approval-comments?mapId=....
        var result = await approvalHistoryService.GetApprovalComments(mapId, cancelToken);
        return Ok(result);
    }

    /// <summary>
    /// Edits an approval comment.
    /// </summary>
    [HttpPatch]
    [ActionName("approval-comments/{historyId}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateApprovalComment(
        [FromRoute] Guid historyId,
        [FromBody] UpdateApprovalCommentRequest request,
        CancellationToken cancellationToken)
    {
        // Because the action name contains {historyId}, replacing [action] yields
        // approval-comments/{historyId} and the id binds from that segment. Update and remove
        // share this route and differ only by HTTP method. The updated result is broadcast as a
        // whole before it is returned.
        var result = await approvalHistoryService.UpdateApprovalComment(historyId, request.Text, cancellationToken);
        await signalRService.ApprovalCommentUpdatedEvent(result, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// Removes an approval comment.
    /// </summary>
    [HttpDelete]
    [ActionName("approval-comments/{historyId}")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RemoveApprovalComment(
        [FromRoute]
        Guid historyId,
        CancellationToken cancelToken)
    {
        // The removal result's MapId and HistoryId address the removal event, and the HTTP
        // response has no body.
        var result = await approvalHistoryService.RemoveApprovalComment(historyId, cancelToken);
        await signalRService.ApprovalCommentRemovedEvent(result.MapId, result.HistoryId, cancelToken);
        return Ok();
    }

    /// <summary>
    /// Records a vote for an approval stage.
    /// </summary>
    /// <remarks>
    /// This endpoint processes a user's vote on an approval request, evaluates the current
    /// execution's progress based on vote settings, and transitions the execution to the next
    /// stage or completion state as appropriate.
    /// </remarks>
    /// <param name="request">The vote details including execution ID, stage ID, response, and optional comment.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>
    /// An IActionResult indicating the outcome:
    /// <list type="bullet">
    /// <item><description>200 OK with a confirmation message</description></item>
    /// <item><description>404 Not Found if execution or stage doesn't exist</description></item>
    /// <item><description>400 Bad Request if validation fails</description></item>
    /// </list>
    /// </returns>
    [HttpPost]
    [ActionName("record-vote")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> RecordVote(
        [FromBody] RecordVoteRequestDto request,
        CancellationToken cancellationToken)
    {
        // Declared before the try block so that finally can read it. It is set before the first
        // await, so even if recording the vote fails, the update event still goes out.
        Guid? mapId = null;
        try
        {
            // The process id is the map id, as in StartApproval
            mapId = request.ProcessId;

            // Only the voter's id is passed, not the full UserDto, and a null comment becomes an
            // empty string.
            await approvalProcessService.RecordVoteAsync(
                request.ProcessId,
                new UserDto(User).Id,
                request.IsApproved,
                request.Comment ?? string.Empty,
                cancellationToken);

            // An approval picks the ApprovalVoteRecorded_Approved text, and any other vote picks
            // ApprovalVoteRecorded_Denied.
            var message = request.IsApproved
                ? localizer["ApprovalVoteRecorded_Approved"]
                : localizer["ApprovalVoteRecorded_Denied"];

            // A non-blank comment becomes a map comment marked VoteReceived. Unlike StartApproval,
            // no ApprovalCommentCreatedEvent is sent, only the helper's map-comment event.
            if (!string.IsNullOrWhiteSpace(request.Comment) && mapId.HasValue)
            {
                var actionType = ApprovalHistoryActionType.VoteReceived;
                await CreateMapCommentFromApprovalAsync(
                    mapId.Value,
                    request.Comment,
                    actionType,
                    null,
                    cancellationToken);
            }

            return Ok(new SuccessResponse(message, null));
        }
        finally
        {
            // The event runs after the body on both success and failure, and an exception from the
            // vote is rethrown after it. An exception thrown by the event itself replaces any
            // earlier one.
            if (mapId != null)
            {
                // the approval-updated event is always sent
                await signalRService.ApprovalProcessUpdatedEvent(mapId.Value, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Moves the approval of a process to its next state.
    /// </summary>
    /// <param name="request">DTO containing the ID of the process.</param>
    /// <param name="cancellationToken">Cancellation token for the async operation.</param>
    /// <returns>Returns <see cref="StatusCodes.Status200OK"/> when the state has been changed.</returns>
    [HttpPost]
    [ActionName("move-to-next-state")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> MoveToNextState(
        [FromBody] MoveToNextStateRequestDto request,
        CancellationToken cancellationToken)
    {
        // The request is packed into a StateTransitionRequest with the caller's id. A null comment
        // becomes empty, while PublishDateTime and ParentBranchId pass through as sent. This
        // action sends no SignalR event, creates no map comment and returns an empty 200.
        await approvalProcessService.MoveToNextStateAsync(
            new StateTransitionRequest(request.ProcessId, request.NewState, new UserDto(User).Id,
                request.Comment ?? string.Empty, request.PublishDateTime, request.ParentBranchId),
            cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Adds or edits approvers.
    /// </summary>
    /// <remarks>
    /// This endpoint updates approvers of specific document.
    /// </remarks>
    /// <param name="request">DTO containing document ID and approver ids and approval type of the approvers.</param>
    [HttpPost]
    [ProLicensedResource]
    [ActionName("modify-approver")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> ModifyApprover(
        [FromBody] ModifyApproverFullRequestDto request,
        CancellationToken cancellationToken)
    {
        // The approver list goes to the service as received, together with the full UserDto. No
        // SignalR event is sent here.
        await approvalProcessService.ModifyApproverAsync(
            request.ProcessId,
            new UserDto(User),
            request.Approvers,
            cancellationToken);

        return Ok(new SuccessResponse(
            localizer["ApproverModified"],
            request.ProcessId));
    }

    /// <summary>
    /// Creates a map comment from an approval action.
    /// The comment is linked to the map's latest draft branch.
    /// </summary>
    private async Task CreateMapCommentFromApprovalAsync(
        Guid mapId,
        string comment,
        ApprovalHistoryActionType actionType,
        string? actionPayloadJson,
        CancellationToken ct)
    {
        // Comments attach to the newest draft branch. When the map has none, the method returns
        // without error, so the approval action still succeeds with no comment stored.
        var draftBranchId = await branchMetadataStore.GetLatestDraftBranchIdAsync(mapId, ct);
        if (!draftBranchId.HasValue)
            return;

        await CreateMapCommentFromApprovalAsync(mapId, draftBranchId.Value, comment, actionType, actionPayloadJson, ct);
    }

    /// <summary>
    /// Stores an approval comment on a known branch through the map comment service, then
    /// broadcasts the stored result to clients of the map.
    /// </summary>
    private async Task CreateMapCommentFromApprovalAsync(
        Guid mapId,
        Guid branchId,
        string comment,
        ApprovalHistoryActionType actionType,
        string? actionPayloadJson,
        CancellationToken ct)
    {
        // The author is the user of the current request, so the comment is credited to whoever
        // started the approval or voted.
        var user = new UserDto(User);
        // actionPayloadJson is null from every caller in this controller.
        var request = new InputModels.CreateMapCommentRequest
        {
            Text = comment,
            ApprovalActionType = actionType,
            ApprovalActionPayloadJson = actionPayloadJson,
        };

        var result = await mapCommentService.CreateCommentAsync(mapId, branchId, user, request, ct);
        // The event carries the comment returned by the service, so it is sent only after the
        // comment has been stored.
        await signalRService.MapCommentCreatedEvent(mapId, result, ct);
    }

    #endregion

    /// <summary>
    /// Edits an existing approval comment.
    /// </summary>
    public sealed class UpdateApprovalCommentRequest
    {
        /// <summary>
        /// A new comment for the map.
        /// </summary>
        public required string Text { get; init; }
    }
}
