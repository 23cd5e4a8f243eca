/*
 * Builds a Word document from a template. It loads the project, the chosen logs with their nodes,
 * actions and events sorted by event time, a cost estimate and the project's systems, then fills
 * sections of an in-memory copy of the template and returns its bytes. One flat step list built
 * from the logs feeds both the high-level steps and the detailed logs. A security log entry
 * records the export after the document is saved.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Services.TaskMining.Export;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.ViewModels.TaskRecorder;
using System.Text.Json;
using System.Linq;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderExportService : ITaskRecorderExportService
{
    public async Task<byte[]> ExportDas(ExportDasDto dto, CancellationToken ct)
    {
        var project = await _context.TaskRecorderProjects
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == dto.ProjectId, ct);

        // Only logs whose ids are in dto.ReferenceLogsIds are loaded, so an empty id list yields
        // no logs.
        var logs = await _context.TaskRecorderProjectLogs
            .Include(x => x.Nodes.OrderBy(c => c.EventTime))
            .ThenInclude(x => x.Action)
            .Include(x => x.LogEvents.OrderBy(c => c.EventTime))
            .AsNoTracking()
            .Where(x => dto.ReferenceLogsIds.Contains(x.Id))
            .ToListAsync(ct);

        var costEstimate = await _fteProcessEstimateService.GetExtendedFteProcessEstimateByProjectId(
            new FteProcessEstimate(),
            dto.ProjectId,
            null,
            ct);

        var projectSystems = await GetProjectSystems(dto);

        var templatePath = Constants.ExportDasWordTemplate.GetPathByCulture();
        // If the culture-specific template file is missing, the fixed ru template path is used
        // instead.
        if (!File.Exists(templatePath))
        {
            templatePath = "wwwroot/Export/Word/ru/DAS_Template.docx";
        }

        var templateBytes = await File.ReadAllBytesAsync(templatePath, ct);

        // The template is copied into an expandable stream so OpenXml can edit it read-write
        // without touching the file on disk.
        using var memoryStream = new MemoryStream();
        memoryStream.Write(templateBytes, 0, templateBytes.Length);
        // Disposing the document at the end of this block writes the package into memoryStream
        // before ToArray reads it.
        using (var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(memoryStream, true))
        {
            var body = document.MainDocumentPart?.Document.Body;
            if (body is null)
            {
                throw new InternalServerException("Template not found");
            }

            ReplaceBasicInfo(body, project, costEstimate);
            DarDocumentSections.FillInfoSystems(body, projectSystems);

            // Built once so both sections below work from the same step sequence.
            var flatSteps = DarDocumentSections.BuildFlatTreeFromMultipleLogs(logs);

            DarDocumentSections.FillHighLevelSteps(body, flatSteps);
            DarDocumentSections.AddBpmnDiagram(document, body, dto.ImageData);

            await FillDetailedLogs(document, body, logs, flatSteps, dto, ct);

            // Runs last, after all content is inserted, applying the page break and page number
            // options.
            DarDocumentSections.CleanupDocument(document, body, dto.BreakPages, dto.NumbersInPages);

            document.Save();
        }

        await _securityLogService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "DesignOfAutomatedSolution",
            ResourceId = project.Id.ToString(),
            Message = $"Exporting DAR for project {project.Name}",
            Payload = new
            {
                ProjectName = project.Name,
            }
        }, ct);

        return memoryStream.ToArray();
    }
}
