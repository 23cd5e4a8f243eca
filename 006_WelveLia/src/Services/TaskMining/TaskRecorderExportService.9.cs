using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderExportService : ITaskRecorderExportService
    {
        /// <inheritdoc />
        public async Task ExportProjectAsync(
            TaskRecorderProjectExportParametersModel parametersModel,
            UserDto user,
            List<CompiledMapNode> nodes,
            List<CompiledMapConnector> connectors,
            CancellationToken ctx)
        {
            // Read without tracking because the project is only read. A missing project throws
            // before any write starts.
            var project = await rxf.TaskRecorderProjects
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                        x.Id == parametersModel.ProjectId,
                    ctx)
                ?? throw new NotFoundException("Project not found");

            // Node ids are copied unchanged so the connectors' BeginNodeId and EndNodeId still
            // point at these nodes.
            var compiledNodes = nodes.Select(node => new CompiledNode(
                node.Id,
                node.Type,
                node.Text,
                node.X,
                node.Y,
                node.Width,
                node.Height)).ToList();

            // Each connector gets a new Guid. Its end node ids are kept as given, so they must
            // match ids in the node list. Point indexes are passed as strings, with no waypoints.
            var compiledConnectors = connectors.Select(connector => new CompiledConnector(
                Guid.NewGuid(),
                connector.BeginNodeId,
                connector.EndNodeId,
                connector.BeginNodePointIndex.ToString(),
                connector.EndNodePointIndex.ToString(),
                Array.Empty<ConnectorWaypoint>())).ToList();

            if (compiledConnectors.Count < connectors.Count)
            {
                rxq.LogWarning(
                    "При экспорте проекта {ProjectId} отброшено {DroppedCount} " +
                    "коннекторов без начального или конечного узла — карта " +
                    "\"{MapTitle}\" будет создана неполной.",
                    project.Id, connectors.Count - compiledConnectors.Count, parametersModel.Name);
            }

            // The map, the security log entry and the task update run in one transaction. The log
            // is written with the transaction token, so it commits or rolls back together with the
            // map.
            await rxf.ExecuteTransactionAsync(async token =>
            {
                var ct = parametersModel;
                var p = project;

                // Input and Properties are stored as JSON strings. Grid and style flags are fixed,
                // and the file name comes from the project name; for example, "Orders" gives
                // "Orders.cpm".
                var request = new CreateProcessMapRequest
                {
                    Method = parametersModel.Method,
                    Input = JsonSerializer.Serialize(new
                    {
                        CamundaStyle = false,
                        MapTitle = parametersModel.Name,
                        GridValue = 10,
                        FileName = $"{project.Name}.cpm",
                        ProjectId = project.Id,
                    }),
                    Properties = JsonSerializer.Serialize(new
                    {
                        CpmFile = project.FilePath,
                        parametersModel.SelectedModeler,
                        CamundaStyle = false,
                        MapTitle = parametersModel.Name,
                        GridValue = 10,
                    }),
                    Style = parametersModel.Style,
                    Nodes = compiledNodes,
                    Connectors = compiledConnectors,
                };

                var result = await parametersModel.Method.Transform<object>(() =>
                    processMappingService.CreateProcessMap(request, user, ct.Token));

                // Any result other than ProcessMapCreatedModel throws here, which aborts the
                // transaction before any audit entry is written.
                if (result is not ProcessMapCreatedModel createdMap)
                {
                    throw new KernelException("Failed to create process map");
                }

                // && binds tighter than ?:, so the integration text is used only when the map Id
                // parses as an integer and the method is Manual. Otherwise the success text is
                // used.
                var logResult = int.TryParse(createdMap.Id, out var mapId)
                    && parametersModel.Method == ServiceMethod.Manual
                        ? "Created by Integration import"
                        : "Successful import task recorder project";

                ILogResult _logResult = await taskRecorderService.AddSecurityLog(
                    new SecurityLogArguments<int>()
                    {
                        UserId = user.Id!,
                        Action = LoggableAction.TaskRecorderProjectExported,
                        Resource = LogResources.TASK_RECORDER_PROJECT,
                        ResourceId = mapId.ToString(),
                        Message = $"Импорт проекта Task Recorder | ID: {mapId} | {p.Name}",
                        Payload = new AuditPayload<int>(mapId),
                        TransactionToken = token
                    });

                // The caller name depends on the method: manual exports record the domain service
                // name, and all others record "PROGM".
                taskRecorderService.UpdateTask(new LogAudit<IAppEntity>()
                {
                    CallerMethodName = ct.Method == ServiceMethod.Manual ? nameof(TaskRecorderDomainService) : "PROGM",
                    Updated = _logResult.Entity!,
                    UserId = user.Id,
                    Description = logResult
                });
            }, ctx: ctx);

            // Log successful export completion
            await rxh.LogInfo(
                new SecurityLogArguments<LoggableAction>()
                {
                    Action = LoggableAction.TaskRecorderProjectExported,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "TaskRecorderProject",
                    ResourceId = project.Id.ToString(),
                    Message = $"Compiling process project \"{project.Name}\" " +
                        $"into a process map element \"{parametersModel.Name}\"",
                    Payload = new { ProjectName = project.Name ?? "undefined" },
                }, ctx);
        }
    }
}
