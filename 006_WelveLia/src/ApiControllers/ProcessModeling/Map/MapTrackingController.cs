using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Commands.Map;
using WelveLia.Infrastructure.Auth.ActionFilters; // For ResourceAccess, ResourceId
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.ProcessModeling.Map; // For IMapApplicationService
using WelveLia.Shared.Enums; // For AccessRuleResourceType, AccessRole
using WelveLia.UserAuth;
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
/// API Controller for tracking changes to specific Map structures, such as adding/removing/updating
/// nodes, flows, lanes, and labels.
/// Routes are nested under the Map and Branch.
/// </summary>
[ApiController]
[Authorize]
[CheckBlockedTokens]
[ProLicensedResource]
[Route("api/v0/maps/{mapId:guid}/branches/{branchId:guid}")]
[Produces("application/json")]
[Consumes("application/json")]
[Tags("Maps API")]
public class MapTrackingController(
    IMapApplicationService mapService,
    ILogger<MapTrackingController> logger) : ControllerBase
{
    /// <summary>
    /// Tracks a batch of map changes (create, update, or delete) to a process map entity by processing a collection of commands against the specified map and branch.
    /// </summary>
    /// <param name="mapId">The unique identifier of the map to which the changes will be applied. Must be provided in the route.</param>
    /// <param name="branchId">The unique identifier of the branch within the map where changes will be tracked. Must be provided in the route.</param>
    /// <param name="commands">A list of commands representing the changes to apply to the map. Each command specifies the operation and associated data to be tracked. Cannot be null or empty.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation if needed.</param>
    /// <returns>An IActionResult that indicates the outcome of the operation. Returns Ok if the changes are successfully
    /// applied; returns BadRequest if the command list is empty; returns ValidationProblem if the model state is invalid;
    /// or returns a problem details object with an error status code if the operation fails.</returns>
    /// <exception cref="System.OperationCanceledException">Thrown if the operation is canceled via the cancellationToken.</exception>
    [HttpPost("track")]
    [Produces("application/json")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    [ProducesResponseType(typeof(TrackMapResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> TrackMapChanges(
         [FromRoute, ResourceId] Guid mapId,
         [FromRoute] Guid branchId,
         [FromBody] List<BaseMapCommand> commands,
         CancellationToken cancellationToken)
    {
        // commands can still be null at this point, so the count falls back to 0 instead of
        // throwing before the check below.
        logger.LogInformation("Received request to track changes for Map {MapId}, Branch {BranchId} with {CommandCount} commands.",
            mapId, branchId, commands?.Count ?? 0);

        // Runs before the model-state check so a null or empty body gets the specific "cannot be
        // empty" message. A JSON body of null binds commands to null, and this check rejects that
        // too.
        if (commands == null || !commands.Any())
        {
            logger.LogWarning(
                "Track changes request for Map {MapId}, Branch {BranchId} has empty command list.", mapId,
                branchId);
            return BadRequest(new ProblemDetails { Title = "Bad Request", Detail = "Command list cannot be empty.", Status = StatusCodes.Status400BadRequest });
        }

        if (!ModelState.IsValid)
        {
            logger.LogWarning(
                "Track changes request for Map {MapId}, Branch {BranchId} failed model validation.", mapId,
                branchId);
            return ValidationProblem(ModelState);
        }

        // Servers are stamping the command to prevent upcoming delays, like search extraction
        var serverTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The timestamp is read once and shared by every command, so all commands in a batch carry
        // the same value however long the loop takes. Stamping must finish before the list is
        // handed to the service below.
        foreach (var command in commands)
            command.ServerTimestamp = serverTimestamp;

        // The returned version is used only for the log entry below. The response carries the
        // timestamp, not the version.
        var (newVersion, newBranchHash) = await mapService.ApplyBatchChangesToDraftAsync(new(User), mapId, branchId,
            commands, true, cancellationToken);

        logger.LogInformation(
            "Successfully applied {CommandCount} commands to Map {MapId}, Branch {BranchId}. New version: {NewVersion}",
            commands.Count, mapId, branchId, newVersion);


        // Reached only after the service call has returned. FailureMessage is null, so it is left
        // out of the JSON. FailureCommandsProcessId is still written as an explicit null.
        // ServerTimestamp equals the value stamped on each command.
        return Ok(new TrackMapResponse
        {
            FailureCommandsProcessId = null,
            IsAllCommandsSucceeded = true,
            FailureMessage = null,
            ServerTimestamp = serverTimestamp,
        });
    }

    /// <summary>
    /// Links a nested map to a node in the specified map and branch, and updates the map's version upon successful linkage. Only callable in flatten mode.
    /// Only for maps imported from flatten maps
    /// </summary>
    /// <param name="mapId">The unique identifier of the parent map.</param>
    /// <param name="branchId">The unique identifier of the branch containing the map.</param>
    /// <param name="nodeId">The unique identifier of the node to which the nested map will be linked.</param>
    /// <param name="request">The request containing the unique identifier of the child map to link.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>An HTTP result indicating the outcome of the operation. Returns 204 No Content if the linkage is successful;
    /// otherwise, returns an error response.</returns>
    [HttpPost("nodes/{nodeId:guid}/link-with-relevel")]
    // We reuse the track changes rule
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<IActionResult> LinkNestedMapWithRelevel(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        [FromRoute] Guid nodeId,
        [FromBody] LinkWithRelevelRequest request,
        CancellationToken cancellationToken)
    {
        // The child map id comes from the body and the other ids from the route. The user is
        // passed last here, unlike ApplyBatchChangesToDraftAsync, which takes it first.
        await mapService.LinkNestedMapWithRelevelAsync(
            mapId,
            branchId,
            nodeId,
            request.ChildMapId,
            new(User),
            cancellationToken);

        // The map's new version is not returned, so the client gets an empty 204.
        return NoContent();
    }

    #region Response Object Definition

    /// <summary>
    /// Response object for a track changes request.
    /// </summary>
    public record TrackMapResponse
    {
        /// <summary>
        /// Gets the list of process IDs for commands that failed during execution.
        /// If null or empty, it means all commands succeeded or the response is not for failure.
        /// </summary>
        public List<string>? FailureCommandsProcessId { get; init; }

        /// <summary>
        /// Gets a value indicating whether all commands were successfully processed.
        /// </summary>
        public bool IsAllCommandsSucceeded { get; init; }

        /// <summary>
        /// Gets an optional message describing the outcome or any errors encountered.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FailureMessage { get; init; }

        /// <summary>
        /// Gets the server timestamp when the commands were processed, in Unix milliseconds.
        /// </summary>
        public long ServerTimestamp { get; init; }
    }

    public sealed record LinkWithRelevelRequest
    {
        /// <summary>
        /// required makes System.Text.Json reject a body that lacks this property, so it fails to
        /// deserialize rather than binding a default.
        /// </summary>
        public required Guid ChildMapId { get; init; }
    }

    #endregion
}
