/*
 * Handles the task recorder agent's onboarding: registration by machine name, exchange of an auth
 * request for a JWT, a connectivity check and the current installer version. The class carries no
 * Authorize or licence attribute of its own, unlike the other controllers in this document. Its
 * dependencies come through primary-constructor parameters.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using WelveLia.ViewModels.TaskRecorder;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Route("api/v1/task-recorder-agent/[action]")]
[Tags("Task Recorder Agent API")]
public class TaskRecorderAgentAuthController(
    IMapper mapper,
    ITaskRecorderAuthService recorderAuthService,
    RecorderUpdaterService recorderUpdaterService) : ControllerBase
{
    [HttpPost]
    [ActionName("register")]
    public async Task<ActionResult> RegisterTaskRecorder([FromQuery, Required] string machineName, string? deviceId = null, [FromBody] RegisterTaskRecorderRequest? registrationModel = null)
    {
        // machineName must be supplied in the query. deviceId and the JSON body are optional and
        // reach the service as null when absent. The returned token model is then mapped to
        // TaskRecorderViewModel.
        var tokenModel = await recorderAuthService.RegisterNewRecorder(machineName, deviceId, registrationModel);
        var model = mapper.Map<TaskRecorderViewModel>(tokenModel);

        return Ok(model);
    }

    [HttpPost]
    [ActionName("authorize")]
    public async Task<ActionResult> AuthorizeTaskRecorder([FromBody] TaskRecorderAuthRequestModel authRequestModel)
    {
        var jwtToken = await recorderAuthService.GenerateJwtToken(authRequestModel);

        return Ok(jwtToken);
    }

    [HttpGet]
    [ActionName("test-heartbeat")]
    public Task<ActionResult> TestHeartbeat()
    {
        // A fixed object is returned without calling any service, so a 200 shows only that the API
        // answered.
        var model = new
        {
            TestConnection = true
        };
        return Task.FromResult<ActionResult>(Ok(model));
    }

    [HttpGet]
    [ActionName("installer-version")]
    public Task<ActionResult> GetInstallerVersion(string type = "msi")
    {
        // type defaults to "msi". The version lookup is synchronous, and its result is wrapped in
        // an already completed Task.
        return Task.FromResult<ActionResult>(Ok(recorderUpdaterService.GetActualInstallerVersion(type)));
    }

}
