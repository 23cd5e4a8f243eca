/*
 * Builds a compiled process map from a task recorder project. The map is built either directly
 * from the recorded logs or algorithmically. Outside preview mode, the map's children and
 * connectors are passed to ExportProjectAsync. Both paths load the project with its logs and nodes
 * in time order and resolve notation element ids by fixed names. Map building is then delegated to
 * MapCompilationService.
 */
using Mapster;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Domain.TaskRecorder;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.ProcessModeling;
using WelveLia.Services.ProcessModeling.Map;
using System.Transactions;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderExportService(
    ISettingsService settingsService,
    PSDatabaseContext db,
    ITaskRecorderProjectService projectService,
    ISecurityAuditService securityAuditService,
    IStringLocalizer<SharedResource> localizer,
    IProcessEstimateService fteEstimateService,
    ITaskRecordService taskRecordService,
    ITaskRecorderProjectLogService projectLogService,
    IAiClassificationService aiClassificationService,
    CompiledMapWriter compiledMapWriter,
    IMapCanvasQueryService mapCanvasQueryService,
    IBranchResolverService branchResolver,
    ILogger<TaskRecorderExportService> logger) : ITaskRecorderExportService
{
    // the names the other pieces of this class give the same dependencies
    private PSDatabaseContext _context => db;
    private PSDatabaseContext _dbContext => db;
    private ISecurityAuditService _securityAuditService => securityAuditService;
    private ISecurityAuditService _securityLogService => securityAuditService;
    private ISecurityAuditService securityLogService => securityAuditService;
    private IProcessEstimateService _fteProcessEstimateService => fteEstimateService;
    private IStringLocalizer<SharedResource> _localizer => localizer;
    private IStringLocalizer<SharedResource> stringLocalizer => localizer;

    public async Task<CompiledMap> ExportDirectProject(
        TaskRecorderProjectExportParametersModel parametersModel,
        UserDto user,
        bool isPreviewMode = false,
        CancellationToken ctx = default)
    {
        // The project is read without tracking. The filtered includes hand the generator logs in
        // CreatedAt order and each log's nodes in EventTime order. A missing project throws
        // NotFoundException before any other query runs.
        var project = await db.TaskRecorderProjects.Include(x => x.Logs.OrderBy(c => c.CreatedAt))
            .ThenInclude(x => x.Nodes.OrderBy(c => c.EventTime))
            .ThenInclude(x => x.Action)
            .Include(x => x.TaskRecordSeriesList)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == parametersModel.ProjectId, ctx) ?? throw new NotFoundException("Project not found");
        
        // Every notation element is loaded into memory and matched by exact name. If a name has no
        // match, that id stays null rather than failing here.
        var elements = await db.NotationElements.AsNoTracking()
            .ToListAsync(ctx);
        
        var notationElementIds = new NotationElementIds
        {
            SuperProcessElementId = elements.FirstOrDefault(x => x.Name == "superProcess")?.Id,
            StartElementId = elements.FirstOrDefault(x => x.Name == "start_event_none")?.Id,
            EndElementId = elements.FirstOrDefault(x => x.Name == "end_event_none")?.Id,
            TaskElementId = elements.FirstOrDefault(x => x.Name == "task")?.Id,
            IfElementId = elements.FirstOrDefault(x => x.Name == "gateway_xor")?.Id
        };
        
        // Each query takes the first template whose element id matches. A template can be null
        // when none matches, and that null is passed on to the generator unchanged.
        var startNodeTemplate = await db.NodeTemplates.FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.StartElementId);
        var endNodeTemplate = await db.NodeTemplates.FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.EndElementId);
        var taskNodeTemplate = await db.NodeTemplates.FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.TaskElementId);

        // Only the direct map receives these start, end and task templates. The algorithmic path
        // builds its map without them.
        var diagramNodeTemplates = new BpmnDiagramNodeTemplates
        {
            StartNodeTemplate = startNodeTemplate,
            EndNodeTemplate = endNodeTemplate,
            TaskNodeTemplate = taskNodeTemplate
        };
        
        // The returned map's Children and Connectors are what the export step receives below.
        var rootNode = MapCompilationService.GenerateDirectMap(project, notationElementIds, diagramNodeTemplates);
        
        // In preview mode the map is returned without calling ExportProjectAsync. The connectors
        // are copied into a list before being handed over.
        if (!isPreviewMode) await ExportProjectAsync(parametersModel, user, rootNode.Children, rootNode.Connectors.ToList(), ctx);
        
        return rootNode;
    }

    public async Task<CompiledMap> ExportAlgorithmicProject(
        TaskRecorderProjectExportParametersModel parametersModel,
        UserDto user,
        bool isPreviewMode = false,
        CancellationToken ctx = default)
    {
        // AsSplitQuery loads the included collections through separate queries. Unlike the direct
        // path, TaskRecordSeriesList is not included here.
        var project = await db.TaskRecorderProjects
            .Include(x => x.Logs.OrderBy(c => c.CreatedAt))
            .ThenInclude(x => x.Nodes.OrderBy(c => c.EventTime))
            .ThenInclude(x => x.Action)
            .AsNoTracking()
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == parametersModel.ProjectId, ctx) ?? throw new NotFoundException("Project not found");

        var agreementSettings = await settingsService.GetAgreementSettings(ctx);
        // The TryParse result is discarded. A value that is neither "true" nor "false"
        // (case-insensitive) leaves the flag false.
        bool.TryParse(agreementSettings.Setting["Enabled"].Value, out bool isFteCalculationEnabled);

        var elements = await db.NotationElements.AsNoTracking().ToListAsync(ctx);
        
        var notationElementIds = new NotationElementIds
        {
            SuperProcessElementId = elements.FirstOrDefault(x => x.Name == "superProcess")?.Id,
            StartElementId = elements.FirstOrDefault(x => x.Name == "start_event_none")?.Id,
            EndElementId = elements.FirstOrDefault(x => x.Name == "end_event_none")?.Id,
            TaskElementId = elements.FirstOrDefault(x => x.Name == "task")?.Id,
            IfElementId = elements.FirstOrDefault(x => x.Name == "gateway_xor")?.Id
        };
        
        // Starts as an empty list, so the generator and ApplyHeatmap always receive a non-null
        // collection.
        var projectActions = new List<TaskRecorderProjectActionViewModel>();
        
        // Actions are fetched only when a heatmap is requested or a threshold is set. Because
        // ApplyHeatmap is compared with true, a null value counts as not requested. For example,
        // ApplyHeatmap null with AlgorithmicThreshold null skips the call and keeps the list
        // empty.
        if (parametersModel.ApplyHeatmap == true || parametersModel.AlgorithmicThreshold != null)
            projectActions = await projectService.GetProjectActions(parametersModel.ProjectId, cToken: ctx);
        
        var rootNode = MapCompilationService.GenerateAlgorithmicMap(project, parametersModel, notationElementIds, projectActions);
        
        // The map is changed in place, after generation and before export. The heatmap flag
        // itself, which may be null or false, is passed through unchanged.
        MapCompilationService.ApplyHeatmap(rootNode, projectActions, parametersModel.ApplyHeatmap);
        
        // The preview check works as in the direct path: nothing is exported, and the same map is
        // returned either way.
        if (!isPreviewMode) await ExportProjectAsync(parametersModel, user, rootNode.Children, rootNode.Connectors.ToList(), ctx);

        return rootNode;
    }
}
