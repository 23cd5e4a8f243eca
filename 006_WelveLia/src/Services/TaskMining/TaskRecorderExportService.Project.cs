/*
 * Exports a task recorder project as a new process map. It loads the project read-only by id, then
 * converts the supplied map nodes and connectors into the records the map writer accepts, and
 * writes them as a new map named after the requested name, else the project name, else an empty
 * string. A success audit entry follows the write, so it is recorded only if the write returns
 * without throwing.
 */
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
            // A missing project throws before anything is converted or written, so neither a map
            // nor an audit entry is created. The project is only read for its id and name, so it
            // is not change-tracked.
            var project = await _dbContext.TaskRecorderProjects
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                        x.Id == parametersModel.ProjectId,
                    ctx)
                ?? throw new NotFoundException("Project not found");

            // Each node maps one-to-one, and its style is flattened into separate arguments. Ids
            // are copied unchanged so that connector begin and end ids still point at these nodes.
            var compiledNodes = nodes.Select(node => new CompiledNode(
                node.Id,
                node.Type,
                node.Text,
                node.X,
                node.Y,
                node.Width,
                node.Height,
                node.Style.FillColor, node.Style.BorderColor, node.Style.TextColor, node.Style.FontSize, node.Style.BorderDashed)).ToList();

            // Every connector gets a new Guid on each export, so connector ids differ between
            // exports. Point indexes become strings (2 becomes "2") and no waypoints are passed.
            var compiledConnectors = connectors.Select(connector => new CompiledConnector(
                Guid.NewGuid(),
                connector.BeginNodeId,
                connector.EndNodeId,
                connector.BeginNodePointIndex.ToString(),
                connector.EndNodePointIndex.ToString(),
                Array.Empty<ConnectorWaypoint>())).ToList();

            // The number of input connectors not carried into the converted list is logged with
            // the project id and the requested map name.
            if (compiledConnectors.Count < connectors.Count)
            {
                logger.LogWarning(
                    "При экспорте проекта {ProjectId} отброшено {DroppedCount} " +
                    "коннекторов без начального или конечного узла — карта " +
                    "\"{MapTitle}\" будет создана неполной.",
                    project.Id, connectors.Count - compiledConnectors.Count, parametersModel.Name);
            }

            // The map, its draft and every node and connector are written in one transaction.
            await compiledMapWriter.WriteNewMapAsync(parametersModel.Name ?? project.Name ?? "", parametersModel.Level,
                compiledNodes, compiledConnectors, user, ctx);

            // Log successful export completion
            await _securityAuditService.LogInfo(
                new SecurityLogArguments<LoggableAction>()
                {
                    Action = LoggableAction.Export,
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
