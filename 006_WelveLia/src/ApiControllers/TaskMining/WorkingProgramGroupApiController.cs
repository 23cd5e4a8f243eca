/*
 * Lists, creates, updates, deletes and assigns working program groups under api/v0/program-groups,
 * using explicit verb templates instead of an [action] token. Each action hands its request to
 * IWorkingProgramGroupService. The list, create and update actions map the returned entities into
 * WorkingProgramGroupDto with Mapster before responding. Every action except the list requires the
 * working program edit permission name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.DTOs.TaskMining;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.InputModels.Shared;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using Swashbuckle.AspNetCore.Annotations;
using IMapper = MapsterMapper.IMapper;
using WelveLia.Infrastructure.Auth.ActionFilters;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining
{
  [Tags("Task Recorder Working Program Groups API")]
  [ApiController]
  [Route("api/v0/program-groups")]
  [Authorize]
  [ProLicensedResource]
  public class WorkingProgramGroupApiController : ControllerBase
  {
    private readonly IWorkingProgramGroupService _workingProgramGroupService;
    private readonly IMapper _mapper;

    public WorkingProgramGroupApiController(IWorkingProgramGroupService workingProgramGroupService,
      IMapper mapper)
    {
      _workingProgramGroupService = workingProgramGroupService;
      _mapper = mapper;
    }

    [ProducesResponseType(typeof(IEnumerable<WorkingProgram>), StatusCodes.Status200OK)]
    [HttpGet]
    public async Task<ActionResult> GetWorkingProgramGroups([FromQuery] PaginationSearchRequest request)
    {
      var workingPrograms = await _workingProgramGroupService.GetWorkingProgramGroups(request);

      return Ok(_mapper.Map<List<WorkingProgramGroupDto>>(workingPrograms));
    }

    [ProducesResponseType(typeof(WorkingProgram), StatusCodes.Status200OK)]
    [HttpPut("assign")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey))]
    public async Task<ActionResult> AssignGroupToProgram(AssignGroupToProgramsRequest request)
    {
      await _workingProgramGroupService.AssignGroupToProgramsAsync(request);
      return Ok();
    }

    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    [HttpPost]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey))]
    public async Task<ActionResult> AddWorkingProgramGroup([FromBody] WorkingProgramGroupInputRequest request)
    {
      var group = await _workingProgramGroupService.AddWorkingProgramGroup(request);

      return Ok(_mapper.Map<WorkingProgramGroupDto>(group));
    }

    [ProducesResponseType(typeof(WorkingProgram), StatusCodes.Status200OK)]
    [HttpPut("{id}")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey))]
    public async Task<ActionResult> UpdateWorkingProgramGroup([FromBody] WorkingProgramGroupDto groupDto)
    {
      var group = await _workingProgramGroupService.UpdateWorkingProgramGroup(groupDto);

      return Ok(_mapper.Map<WorkingProgramGroupDto>(group));
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpDelete("{id}")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey))]
    public async Task<ActionResult> DeleteWorkingProgramGroup([FromRoute] Guid Id)
    {
      await _workingProgramGroupService.DeleteWorkingProgramGroup(Id);

      return Ok();
    }
  }
}
