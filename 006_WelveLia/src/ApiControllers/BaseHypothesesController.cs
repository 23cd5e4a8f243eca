/*
 * Generic base for the hypothesis HTTP endpoints: each action takes route, query or body values,
 * hands them with the request's cancellation token to the injected IBaseHypothesisService, and
 * maps the outcome to an HTTP status. TEntity must derive from EntityAiHypothesis, and TKey is the
 * value type used for project ids and in the create and generate DTOs, while single hypotheses are
 * always addressed by Guid. The class declares no route template of its own, so its ActionName
 * values become URL segments only through a route that a derived controller supplies with the
 * [action] token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.ProcessAnalysis;
using WelveLia.Domain.Common.Entities.Hypothesis;
using WelveLia.Services.Hypothesis;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers;

public abstract class BaseHypothesesController<TEntity, TKey> : ControllerBase
    where TEntity : EntityAiHypothesis
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Only dependency; every action delegates all loading, saving and generation to this service,
    /// so the controller keeps no state between requests.
    /// </summary>
    protected readonly IBaseHypothesisService<TEntity, TKey> _hypothesisService;

    /// <summary>
    /// Protected because only a derived controller can build this class; it passes in the service
    /// closed over its own entity and key types.
    /// </summary>
    protected BaseHypothesesController(
        IBaseHypothesisService<TEntity, TKey> hypothesisService)
    {
        _hypothesisService = hypothesisService;
    }

    // GET get-all-hypotheses

    /// <summary>
    /// Gets all hypotheses for a project.
    /// </summary>
    /// <param name="projectId">The ID of the project.</param>
    /// <param name="filter">The filter string for filtering results.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns an OK result containing a list of hypotheses.</returns>
    /// <response code="200">Returns the list of hypotheses.</response>
    [HttpGet]
    [ActionName("get-all-hypotheses")]
    public async Task<IActionResult> GetAll([FromQuery] TKey projectId, [FromQuery] string filter, CancellationToken cancellationToken)
    {
        // The filter string goes to the service unchanged, and whatever collection comes back is
        // returned with 200.
        var hypotheses = await _hypothesisService.GetAllHypotheses(projectId, filter, cancellationToken);
        return Ok(hypotheses);
    }

    // GET get-hypothesis/{id}

    /// <summary>
    /// Gets a hypothesis by its ID.
    /// </summary>
    /// <param name="id">The ID of the hypothesis to get.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns an OK result containing the hypothesis, or NotFound if it does not exist.</returns>
    /// <response code="200">Returns the requested hypothesis.</response>
    /// <response code="404">If the hypothesis is not found.</response>
    [HttpGet("{id:guid}")]
    [ActionName("get-hypothesis")]
    public async Task<ActionResult<HypothesisDto>> GetById(Guid id, CancellationToken cancellationToken)
    {
        var hypothesis = await _hypothesisService.GetHypothesisById(id, cancellationToken);
        // A null from the service is the only path to 404; any other outcome, including a thrown
        // exception, is left to the service and the pipeline.
        if (hypothesis is null) return NotFound();
        return Ok(hypothesis);
    }

    // POST create-hypothesis

    /// <summary>
    /// Creates a new hypothesis.
    /// </summary>
    /// <param name="dto">The data transfer object containing the new hypothesis details.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns an OK result containing the created hypothesis.</returns>
    /// <response code="200">Returns the created hypothesis.</response>
    [HttpPost]
    [ActionName("create-hypothesis")]
    public async Task<ActionResult<HypothesisDto>> Create([FromBody] CreateHypothesisDto<TKey> dto, CancellationToken cancellationToken)
    {
        // UserDto is built from the request's ClaimsPrincipal, so the service receives the
        // caller's identity without the client sending it in the body.
        var result = await _hypothesisService.CreateHypothesis(dto, new UserDto(User), cancellationToken);
        return Ok(result);
    }

    // PUT update-hypothesis/{id}

    /// <summary>
    /// Updates an existing hypothesis.
    /// </summary>
    /// <param name="id">The ID of the hypothesis to update.</param>
    /// <param name="dto">The data transfer object containing the updated hypothesis details.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns a NoContent result indicating successful update.</returns>
    /// <response code="204">Successfully updated the hypothesis.</response>
    [HttpPut("{id:guid}")]
    [ActionName("update-hypothesis")]
    public async Task<IActionResult> Update(Guid id, UpdateHypothesisDto dto, CancellationToken cancellationToken)
    {
        // There is no lookup before the update, so 204 is returned whenever the service call
        // completes; a missing id can only surface as an exception from the service.
        await _hypothesisService.UpdateHypothesis(id, dto, new UserDto(User), cancellationToken);
        return NoContent();
    }

    // DELETE delete-hypothesis/{id}

    /// <summary>
    /// Deletes a hypothesis.
    /// </summary>
    /// <param name="id">The ID of the hypothesis to delete.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns a NoContent result indicating successful deletion.</returns>
    /// <response code="204">Successfully deleted the hypothesis.</response>
    [HttpDelete("{id:guid}")]
    [ActionName("delete-hypothesis")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // Same pattern as update: no existence check here, and 204 follows any completed call.
        await _hypothesisService.DeleteHypothesis(id, cancellationToken);
        return NoContent();
    }

    // POST confirm-hypothesis

    /// <summary>
    /// Confirms a hypothesis via its generic DTO ID.
    /// </summary>
    /// <param name="dto">The DTO containing the hypothesis ID to confirm.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns a NoContent result indicating successful confirmation.</returns>
    /// <response code="204">Successfully confirmed the hypothesis.</response>
    [HttpPost]
    [ActionName("confirm-hypothesis")]
    public async Task<ActionResult> ConfirmHypothesis(ConfirmHypothesisDto dto, CancellationToken cancellationToken)
    {
        // Only the Id from the body is used; the rest of ConfirmHypothesisDto plays no part in
        // this action.
        await _hypothesisService.ConfirmHypothesis(dto.Id, cancellationToken);
        return NoContent()
    ;
    }

    // POST generate-hypotheses

    /// <summary>
    /// Triggers background generation of hypotheses based on event logs for a project.
    /// </summary>
    /// <param name="dto">The DTO containing the event log name and target project ID.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>Returns a NoContent result indicating successful submission of generation job.</returns>
    /// <response code="204">Successfully submitted generation job.</response>
    [HttpPost]
    [ActionName("generate-hypotheses")]
    public async Task<ActionResult> GenerateHypothesesBasedOnEventLog(
        [FromBody] GenerateHypothesesDto<TKey> dto,
        CancellationToken cancellationToken)
    {
        // The 204 is sent only after the Generate task completes, so the response time depends on
        // how much work Generate finishes before it returns.
        await _hypothesisService.Generate(dto, cancellationToken);
        return NoContent()
    ;
    }
}
