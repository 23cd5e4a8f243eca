/*
 * Serves HTTP endpoints for task recorder project logs, passing each request on to the project log
 * service or the export service. SaveMarkup does the real work: it replays a batch of client
 * markup changes in CreatedAt order. While it does so it keeps two collections for that request
 * only: the actions created so far and a map from edited node ids to their latest replacement ids.
 * Discards are also written to the security audit. The other actions forward their arguments and
 * return the service result or an empty 200.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.TaskMining;

/// <summary>
/// The class-level Authorize and ProLicensedResource apply to every action. The [action] token is
/// replaced by each ActionName, so the two actions with an empty name share the base path and
/// differ only by HTTP verb.
/// </summary>
[Tags("Task Recorder Project Logs API")]
[Route("api/v0/task-recorder-project-logs/[action]")]
[ApiController]
[Authorize]
[ProLicensedResource]
public class TaskRecorderProjectLogApiController : ControllerBase
{
    private readonly ITaskRecorderExportService _exportService;
    private readonly ITaskRecorderProjectLogService _projectLogService;
    private readonly ISecurityAuditService _securityAuditService;

    public TaskRecorderProjectLogApiController(ITaskRecorderExportService exportService, ITaskRecorderProjectLogService projectLogService, ISecurityAuditService securityAuditService)
    {
        _exportService = exportService;
        _projectLogService = projectLogService;
        _securityAuditService = securityAuditService;
    }

    [HttpPost]
    [ActionName("save-markup")]
    public async Task<ActionResult> SaveMarkup([FromBody] List<SaveMarkupChangesModel> changes)
    {
        // Holds actions created earlier in this batch. A later change whose ExistActionId matches
        // one of them passes that entity to CreateProjectAction.
        var createActions = new List<TaskRecorderProjectAction>();
        // Maps a node id that was first edited to the id returned by its most recent re-creation.
        // This lets later edits of the same node reach the current action.
        var editedActionsMap = new Dictionary<Guid, Guid>();

        // Order matters because edits depend on the map state left by earlier changes. A change
        // type not listed in the switch is skipped silently.
        foreach (var change in changes.OrderBy(x => x.CreatedAt))
        {
            switch (change.Type)
            {
                case "createAction":
                    var createActionChange = change;
                    // Payload is turned into text and deserialized into the typed model for this
                    // change type.
                    var model = JsonConvert.DeserializeObject<CreateProjectActionModel>(createActionChange.Payload.ToString());

                    var createActionRes = createActions.FirstOrDefault(x => x.Id == model.ExistActionId);

                    ( TaskRecorderProjectAction createdAction, Guid? createdId ) = await _projectLogService.CreateProjectAction(model, createActionRes);

                    // Only newly created actions are recorded. When an existing action was reused,
                    // it is already in the list.
                    if (createActionRes is null)
                    {
                        createActions.Add(createdAction);
                    }

                    break;
                case "discardAction":
                    var discardActionModel = JsonConvert.DeserializeObject<DiscardProjectActionModel>(change.Payload.ToString());

                    var discardActionRes = await _projectLogService.DiscardProjectAction(discardActionModel.TaskRecordProjectLogId, discardActionModel.NodeId);

                    // Each discard is audited as a Delete, using the discarded action's id and
                    // name.
                    await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
                    {
                        Action      = LoggableAction.Delete,
                        ActionResult = AuditOperationResult.Success,
                        Resource     = "TaskRecorderProjectAction",
                        ResourceId   = discardActionRes.Id.ToString(),
                        Message      = $"Canceling action markup {discardActionRes.Name}",
                        Payload      = new { ActionName = discardActionRes.Name }
                    });

                    break;
                case "editAction":
                    var editActionModel = JsonConvert.DeserializeObject<EditProjectActionModel>(change.Payload.ToString());

                    // Node ids starting with "v2" are not GUIDs, so StartTaskNodeId is used for
                    // them. Any other value must parse as a GUID, or Guid.Parse throws
                    // FormatException.
                    editActionModel.ParsedNodeId = editActionModel.NodeId.StartsWith("v2") ? editActionModel.StartTaskNodeId : Guid.Parse(editActionModel.NodeId);
                    // Redirects to the id created by an earlier edit of this node in the same
                    // batch.
                    if (editActionModel.ParsedNodeId is not null && editedActionsMap.ContainsKey(editActionModel.ParsedNodeId!.Value))
                    {
                        editActionModel.ParsedNodeId = editedActionsMap.GetValueOrDefault(editActionModel.ParsedNodeId!.Value);
                    }

                    // When this returns true, the service has handled the edit and nothing is
                    // discarded or re-created.
                    if (await _projectLogService.CheckAndUpdateName(editActionModel))
                    {
                        break;
                    }

                    // Otherwise the edit is done as a discard of the current action followed by
                    // creation of a replacement.
                    var discardActionRes2 = await _projectLogService.DiscardProjectAction(editActionModel.TaskRecordProjectLogId, editActionModel.ParsedNodeId);

                    var createActionRes2 = createActions.FirstOrDefault(x => x.Id == editActionModel.ExistActionId);

                    (TaskRecorderProjectAction newAction, Guid? newId) = await _projectLogService.CreateProjectAction(editActionModel, createActionRes2);

                    if (createActionRes2 is null)
                    {
                        createActions.Add(newAction);
                    }

                    // The map changes only when the create step returned an id.
                    if (newId is not null)
                    {
                        if (editActionModel.ParsedNodeId is null)
                        {
                            // Without a node id there is nothing to map, so processing moves to
                            // the next change.
                            continue;
                        }

                        // Example: an edit of node A creates B, so the map holds A→B. A second
                        // edit of A resolves to B and creates C. B is found as a value, so key A
                        // is re-pointed to C.
                        if (editedActionsMap.ContainsValue(editActionModel.ParsedNodeId!.Value))
                        {
                            var editedAction = editedActionsMap.First(x => x.Value == editActionModel.ParsedNodeId!.Value);
                            var id = editedAction.Key;

                            editedActionsMap.Remove(id);
                            editedActionsMap.Add(id, newId.Value);
                        }
                        else
                        {
                            editedActionsMap.Add(editActionModel.ParsedNodeId!.Value, newId.Value);
                        }
                    }

                    break;
                case "ignoreEvents":
                    // The payload is a bare list of entry GUIDs.
                    var hideEltryIds = JsonConvert.DeserializeObject<List<Guid>>(change.Payload.ToString());
                    await _projectLogService.HideEvents(hideEltryIds);
                    break;
                case "restoreEvents":

                    var restoreEltryIds = JsonConvert.DeserializeObject<List<Guid>>(change.Payload.ToString());
                    await _projectLogService.RestoreEvents(restoreEltryIds);

                    break;
            }
        }

        return Ok();
    }


    [HttpPost]
    [ActionName("split-log")]
    public async Task<ActionResult> SplitLog([FromQuery] Guid logId, [FromBody] SplitLogModel splitModel)
    {
        // The service splits the log at the given event ids.
        await _projectLogService.SplitLogByEvents(logId, splitModel.EventIds);

        return Ok();
    }

    [HttpGet]
    [ActionName("")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProjects, AccessRole.Reader)]
    public async Task<ActionResult> GetProjectLogs([ResourceId] Guid projectId)
    {
        var logs = await _projectLogService.GetProjectLogs(projectId);

        return Ok(logs);
    }

    [HttpGet]
    [ActionName("details")]
    public async Task<ActionResult> GetProjectLogDetails(Guid logId)
    {
        var logDetails = await _projectLogService.GetProjectLogDetails(logId);

        return Ok(logDetails);
    }

    [HttpGet]
    [ActionName("logs-options-details")]
    public async Task<ActionResult> GetProjectLogsOptionsDetails(Guid actionId)
    {
        var logsDetails = await _projectLogService.GetProjectLogsOptionsDetails(actionId);

        return Ok(logsDetails);
    }

    [HttpPost]
    [ActionName("auto-classify-events")]
    public async Task<ActionResult> AutoClassifyActionsInLog(Guid logId, CancellationToken cancellationToken = default)
    {
        // UserDto is built from the current request's claims principal.
        await _projectLogService.AutoClassifyActionsInLog(logId, new UserDto(User), cancellationToken);
        return Ok();
    }

    [HttpDelete]
    [ActionName("")]
    public async Task<ActionResult> DeleteProjectLog(Guid id)
    {
        await _projectLogService.DeleteTaskRecordProjectLog(id);

        return Ok();
    }


    [HttpGet]
    [ActionName("export")]
    public async Task<IActionResult> ExportLogs(Guid logId, ExportLogsType exportType, ExportLogsFormat exportFormat)
    {
        // ExportLogs returns the whole export as a byte array, which is wrapped in a stream. The
        // file is served as generic octet-stream with no download name.
        var logsBytes = await _exportService.ExportLogs(logId, exportType, exportFormat);
        var file = new MemoryStream(logsBytes);
        return File(file, "application/octet-stream");
    }
}
