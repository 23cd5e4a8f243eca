/*
 * Builds a compiled BPMN map for a task-recorder project and, outside preview mode, passes the
 * map's nodes and connectors on to the project export; it also holds helpers for the Word export.
 * ExportCompiledBpmn loads the project with its logs and nodes in time order, looks up notation
 * element ids and node templates by fixed names, and fetches the process graph. It also fetches
 * action statistics when a heatmap or threshold is requested, then compiles the graph and applies
 * the heatmap. GetProjectSystems reduces system names to distinct prefixes, optionally described
 * by the AI classification service. AddBpmnDiagram overwrites the document's first embedded image
 * with decoded base64 data, and CleanupDocument removes page breaks and footer content according
 * to the export flags.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.OpenXMLTools.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.TaskMining.Export;
using WelveLia.ViewModels.TaskRecorder;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderExportService : ITaskRecorderExportService
{
    public async Task<CompiledMap> ExportCompiledBpmn(TaskRecorderProjectExportParametersModel parametersModel,
        UserDto user,
        bool isPreviewMode = false,
        CancellationToken ctx = default)
    {
        // Logs are ordered by creation time and each log's nodes by event time, so the compiled
        // graph sees events in recorded order; a missing project throws NotFoundException.
        var project = await _dbContext.TaskRecorderProjects
                          .AsNoTracking()
                          .AsSplitQuery()
                          .Include(x => x.Logs.OrderBy(c => c.CreatedAt))
                          .ThenInclude(x => x.Nodes.OrderBy(c => c.EventTime))
                          .ThenInclude(x => x.Action)
                          .FirstOrDefaultAsync(x => x.Id == parametersModel.ProjectId, ctx)
                      ??
                      throw new NotFoundException("Project not found");

        var settingsObj = await settingsService.GetAgreementSettings(ctx);

        _ = bool.TryParse(settingsObj.Setting["Enabled"].Value, out var add);

        var notationElements = await _dbContext.NotationElements
            .AsNoTracking()
            .ToListAsync(ctx);

        // Each id is null when no notation element has the matching name, and the template lookups
        // below then match templates whose NotationElementId is null.
        var notationElementIds = new NotationElementIds
        {
            SuperProcessElementId = notationElements.FirstOrDefault(x => x.Name == "superProcess")?.Id,
            StartElementId = notationElements.FirstOrDefault(x => x.Name == "start_event_none")?.Id,
            EndElementId = notationElements.FirstOrDefault(x => x.Name == "end_event_none")?.Id,
            TaskElementId = notationElements.FirstOrDefault(x => x.Name == "task")?.Id,
            IfElementId = notationElements.FirstOrDefault(x => x.Name == "gateway_xor")?.Id
        };

        var startNodeTemplate = await _dbContext.NodeTemplates
            .FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.StartElementId);
        var endNodeTemplate = await _dbContext.NodeTemplates
            .FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.EndElementId);
        var taskNodeTemplate = await _dbContext.NodeTemplates
            .FirstOrDefaultAsync(t => t.NotationElementId == notationElementIds.TaskElementId);

        var bpmnDiagramNodeTemplates = new BpmnDiagramNodeTemplates
        {
            StartNodeTemplate = startNodeTemplate,
            EndNodeTemplate = endNodeTemplate,
            TaskNodeTemplate = taskNodeTemplate
        };

        var stats = new List<TaskRecorderProjectActionViewModel>();

        // Statistics are fetched only for a heatmap or an algorithmic threshold; otherwise
        // ApplyHeatmap receives an empty list.
        if (parametersModel.ApplyHeatmap is true || parametersModel.AlgorithmicThreshold is not null)
            stats = await projectService.GetProjectActions(parametersModel.ProjectId, null, ctx);

        // A missing threshold or view type is sent as 0.
        var resultGraph = await projectService.GetProjectProcessGraph(parametersModel.ProjectId,
            new ProcessGraphRequest
            {
                ExcludedLogIds = parametersModel.ExcludedLogIds,
                ThresholdActions = parametersModel.AlgorithmicThreshold ?? 0,
                ViewType = parametersModel.GraphViewType ?? 0
            },
            ctx);

        var rootNode = BpmnDiagramCompiler.Compile(project.Name,
            project.Id,
            resultGraph,
            parametersModel.DisableConnections ?? false,
            notationElementIds,
            bpmnDiagramNodeTemplates,
            _localizer["Start"],
            _localizer["End"]);

        MapCompilationService.ApplyHeatmap(rootNode, stats, parametersModel.ApplyHeatmap);

        // Preview mode returns the compiled map without exporting it; only the root's children and
        // connectors are exported, not the root itself.
        if (!isPreviewMode)
            await ExportProjectAsync(parametersModel, user, rootNode.Children, rootNode.Connectors.ToList(),
                ctx);

        return rootNode;
    }

    private async Task<IReadOnlyList<ProjectSystemDto>> GetProjectSystems(ExportDasDto dto)
    {
        // Each name is cut at its first slash and duplicates are dropped, so "Excel/Sheet1" and
        // "Excel/Sheet2" both become a single "Excel"; a name without a slash is kept whole.
        var systems = (await projectService.GetProjectSystems(dto.ProjectId))
            .Select(s => s.Split('/')[0])
            .Distinct()
            .ToList();

        if (dto.UseAiFilling)
        {
            return await aiClassificationService.GetProgramsDescription(systems);
        }

        // Without AI filling, each system gets an empty description.
        return systems.Select(p => new ProjectSystemDto(p, string.Empty)).ToList();
    }

    private void AddBpmnDiagram(WordprocessingDocument wordDoc, Body body, ExportDasDto dto)
    {
        if (dto.ImageData == null)
            return;

        // For a data URL, only the segment after the first comma is decoded.
        var sInformationSystemDiagram =
            dto.ImageData.Contains(',') ? dto.ImageData.Split(',')[1] : dto.ImageData;

        // A buffer as long as the string is always large enough, because base64 decodes 4
        // characters into at most 3 bytes; written holds the real byte count, and invalid base64
        // leaves the document unchanged.
        var bytes = new Span<byte>(new byte[sInformationSystemDiagram.Length]);
        var success = Convert.TryFromBase64String(sInformationSystemDiagram, bytes, out var written);

        if (success == false)
            return;

        // Only the first Blip in the body is used, and the bytes go into the image part it
        // references, so the drawing's layout in the template is unchanged.
        var blip = body.Descendants<Blip>().FirstOrDefault();
        if (blip is null || blip.Embed?.Value is null || wordDoc.MainDocumentPart is null)
            return;

        var imagePart
            = (ImagePart)wordDoc.MainDocumentPart.GetPartById(blip.Embed.Value);
        // FileMode.Create truncates the part, so none of the old image bytes remain after a
        // shorter new image.
        using var bwKStream = imagePart.GetStream(FileMode.Create);
        bwKStream.Write(bytes[..written]);
    }

    private static void CleanupDocument(WordprocessingDocument doc, Body body, ExportDasDto exportParams)
    {
        if (doc.MainDocumentPart == null)
            return;

        if (!exportParams.BreakPages)
        {
            // The first four breaks are kept and every later one is removed; ToList takes a
            // snapshot first, because removing elements while enumerating Descendants would
            // disturb the enumeration.
            foreach (var pageBreak in body
                         .Descendants<Break>()
                         .Skip(4)
                         .ToList()
                     )
            {
                pageBreak.Remove();
            }
        }

        if (!exportParams.NumbersInPages)
        {
            // Replacing the first footer with an empty one removes its page numbers; First throws
            // when the document has no footer part.
            doc.MainDocumentPart.FooterParts.First().Footer = new Footer();
        }

        doc.MainDocumentPart.AddSettingUpdateFieldsOnOpen();
    }
}
