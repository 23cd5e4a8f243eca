/*
 * Serves the working-programs API, which covers the program catalogue, discovering and searching
 * process names, classifying programs with AI, validating process names, and Excel import and
 * export. Each action delegates to one service injected through the primary constructor. The
 * controller itself only maps entities to WorkingProgramDto with Mapster, picks the status code
 * and localizes import errors. Classification is a background job: one endpoint enqueues it, two
 * others report on it or cancel it, and get-classification-results reads the stored output. The
 * class-level Authorize and Pro licence attributes cover every action, and most actions also
 * require a view or edit permission key.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.DTOs.TaskMining;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models;
using WelveLia.Models.Responses.TaskRecorder;
using WelveLia.Services.Interfaces;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.SerializationTypes;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Tags("Task Recorder Working Programs API")]
[Route("api/v0/working-programs/[action]")]
[Authorize]
[ProLicensedResource]
public class TaskRecorderWorkingProgramApiController(
    IDarkRecorderService darkRecorderService,
    IWorkingProgramOhsService workingProgramOhsService,
    IWorkingProgramValidationService workingProgramValidationService,
    IStringLocalizer<SharedResource> localizer,
    IFilesWithCacheService filesWithCacheService,
    IClassifiedProgramsService classifiedProgramsService,
    IDetectProcessNamesService detectProcessNamesService,
    IMapper mapper)
    : ControllerBase
{
    [ProducesResponseType(typeof(IEnumerable<WorkingProgram>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-working-programs")]
    public async Task<ActionResult> GetWorkingPrograms()
    {
        // The service returns entities, and they are mapped to WorkingProgramDto so the response
        // body has the DTO shape.
        var workingPrograms = await darkRecorderService.GetWorkingPrograms();

        var workingProgramDtos = mapper.Map<List<WorkingProgramDto>>(workingPrograms);

        return Ok(workingProgramDtos);
    }

    [ProducesResponseType(typeof(IEnumerable<WorkingProgram>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-process-names")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetProcessNamesFromEvents([FromQuery] ProcessNamesFromEventsRequest request)
    {
        // Only Page, PageSize and OnlyNew are forwarded here. Any SearchKey on the shared request
        // type is ignored by this action.
        var programs =
            await darkRecorderService.GetProcessNamesFromActivityEventsAsync(request.Page, request.PageSize, request.OnlyNew);
        return Ok(programs);
    }

    [ProducesResponseType(typeof(IEnumerable<WorkingProgram>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("search-process-names")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<IActionResult> SearchCompanies([FromQuery] ProcessNamesFromEventsRequest request)
    {
        // Uses the same request type as get-process-names but also forwards SearchKey, in front of
        // the paging arguments.
        var programs = await darkRecorderService.SearchProcessNamesFromActivityEventsAsync(request.SearchKey,
            request.Page,
            request.PageSize, request.OnlyNew);
        return Ok(programs);
    }

    [ProducesResponseType(typeof(NewProcessNamesDto), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-new-process-names")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetNewProcessNamesSummary([FromQuery] int batchSize = 5)
    {
        // batchSize defaults to 5 when the query omits it. It is passed on unchecked, so zero or
        // negative values reach the service as they are.
        var result = await detectProcessNamesService.GetNewProcessNamesAsync(batchSize);

        return Ok(result);
    }

    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("add-working-program")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsWorkingProgramActionsEditKey")]
    public async Task<ActionResult> AddWorkingProgram(WorkingProgram program)
    {
        // The response is built from the entity the service returns, not from the posted input, so
        // any values the service assigns appear in it.
        var newProgram = await darkRecorderService.AddWorkingProgram(program);

        return Ok(mapper.Map<WorkingProgramDto>(newProgram));
    }

    [ProducesResponseType(typeof(WorkingProgram), StatusCodes.Status200OK)]
    [HttpPut]
    [ActionName("update-working-program")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsWorkingProgramActionsEditKey")]
    public async Task<ActionResult> UpdateWorkingProgram(WorkingProgram program)
    {
        // As with add, the service's returned entity is mapped and sent back, not the request
        // body.
        var newProgram = await darkRecorderService.UpdateWorkingProgram(program);
        return Ok(mapper.Map<WorkingProgramDto>(newProgram));
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpDelete]
    [ActionName("delete-working-program")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsWorkingProgramActionsEditKey")]
    public async Task<ActionResult> DeleteWorkingProgram(int id)
    {
        // The action always answers 200 once the awaited call completes. A failure in the service
        // surfaces only as an exception.
        await darkRecorderService.DeleteWorkingProgram(id);

        return Ok();
    }

    [ProducesResponseType(typeof(IEnumerable<string>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-departments")]
    public async Task<ActionResult> GetDepartments()
    {
        var departments = await darkRecorderService.GetDepartmentsList();

        return Ok(departments);
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("classify-programs-with-ai")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public ActionResult ClassifyProgramsWithAi()
    {
        // This call is synchronous and nothing is awaited. The job is only queued, which is why
        // the action returns 202 Accepted and no result.
        classifiedProgramsService.EnqueueClassifyPrograms();
        return Accepted();
    }

    [ProducesResponseType(typeof(IEnumerable<GPT.Core.Models.ClassifiedProgramDto>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-classification-results")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetClassificationResults(CancellationToken cancellationToken)
    {
        // The request's cancellation token is passed through, so an aborted request can stop the
        // read.
        var result = await classifiedProgramsService.GetAllClassifiedProgramsAsync(cancellationToken);
        return Ok(result);
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("add-classified-programs")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsWorkingProgramActionsEditKey")]
    public async Task<ActionResult> AddClassifiedPrograms([FromBody] AddClassifiedProgramsRequest request,
        CancellationToken cancellationToken)
    {
        await classifiedProgramsService.AddClassifiedProgramsAsync(request, cancellationToken);
        return Ok();
    }

    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("get-classification-status")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public ActionResult<bool> GetClassificationStatus()
    {
        // Returns whether the service currently reports a classification job. Clients poll this
        // after enqueueing.
        var hasJob = classifiedProgramsService.HasClassificationJob();
        return Ok(hasJob);
    }

    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("cancel-classification")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public ActionResult<bool> CancelClassification()
    {
        // The service's boolean goes back as the body with status 200 even when it is false, so
        // callers must check the value itself.
        var cancelled = classifiedProgramsService.CancelClassificationJob();

        return Ok(cancelled);
    }

    [HttpPost]
    [ActionName("import-working-programs")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsWorkingProgramActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<bool>> ImportWorkingPrograms(
        [FromBody] ImportWorkingProgramsRequest request)
    {
        // FileName is only null-checked, while the data is loaded by CacheSourceConfigName, so
        // both fields must be set. Both failure paths return the same localized FileIsNotFound
        // text as { error } with 400.
        if (request.FileName == null)
            return BadRequest(new { error = localizer["FileIsNotFound"].ToString() });

        var queryData = await filesWithCacheService.GetSourceQueryData(request.CacheSourceConfigName);
        if (queryData is null)
        {
            return BadRequest(new { error = localizer["FileIsNotFound"].ToString() });
        }

        // The service's import result is returned as is, with no mapping.
        var result = await darkRecorderService.ImportWorkingPrograms(queryData);
        return Ok(result);
    }

    [HttpGet]
    [ActionName("export-working-programs")]
    public async Task<ActionResult> ExportWorkingPrograms()
    {
        // The service's export is sent as a download named workingPrograms.xlsx with the OpenXML
        // spreadsheet content type.
        var exportFile = await darkRecorderService.ExportWorkingProgramsList();

        return File(exportFile, @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "workingPrograms.xlsx");
    }

    [ProducesResponseType(typeof(ProcessNameValidationResult), StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("validate-process-name")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult<ProcessNameValidationResult>> ValidateProcessName([FromBody] ValidateProcessNameRequest request)
    {
        // The validation result is passed straight through with 200, so an invalid name is
        // reported inside the body and not as an error status.
        var result = await workingProgramValidationService.ValidateProcessNameAsync(request);
        return Ok(result);
    }
}
