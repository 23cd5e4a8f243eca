/*
 * Fills a Word report with detailed task-recorder logs and provides the helpers around that
 * export. FillDetailedLogs finds template paragraphs by their placeholder text and orders the Task
 * nodes by the step items. It groups each node's events and can ask the AI classification service
 * for a process description and per-action descriptions. It then clones the templates for every
 * action, event and screenshot, and removes the originals. Other helpers replace basic project
 * fields, turn an event into a localized line, load map canvases linked to a project, render
 * events into an NPOI document, and count recorder processes for export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NPOI.XWPF.UserModel;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Export.Word;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.OpenXMLTools.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using static WelveLia.Services.TaskMining.Export.DarDocumentSections;

namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderExportService : ITaskRecorderExportService
{
    private partial record ProcessTrace(Guid ProcessId, List<TraceAction> ProcessActions);
    private partial record TraceAction(string Name, DateTime Start, DateTime End, string RecorderName);

    /// <summary>
    /// Returns without changing the body if the action, description or step template is missing.
    /// The image template is optional.
    /// </summary>
    private async Task FillDetailedLogs(WordprocessingDocument wordDoc, Body body, List<TaskRecorderProjectLog> logs,
        List<Export.DarDocumentSections.FlatStepItem> stepItems, ExportDasDto exportParams, CancellationToken ct)
    {
        // Templates
        var actionTemplate = body.FindParagraphByText("ШагДействиеИнициализация");
        var actionDescriptionTemplate = body.FindParagraphByText("ОписаниеДействия");
        var stepTemplate = body.FindParagraphByText("ШагИнициализация");
        // The screenshot template is taken to be the paragraph right after the step template. When
        // it is null, screenshots are skipped.
        var imageTemplate = stepTemplate?.NextSibling<Paragraph>();

        if (actionTemplate == null || stepTemplate == null || actionDescriptionTemplate == null)
            return;

        // Collect all Action nodes
        var allNodes = logs.SelectMany(x => x.Nodes).Where(x => x.NodeType == LogNodeType.Task).ToList();

        // Map ordered nodes
        var nodes = stepItems.Select(x => allNodes.First(c => c.ActionId == x.ActionId)).DistinctBy(n => n.Id).ToList();

        // Map Action nodes → Events
        var nodeActions = nodes.ToDictionary(n => n.Id,
            n => logs.SelectMany(x => x.LogEvents).Where(x => x.MarkedEventNodeId == n.Id).OrderBy(x => x.EventTime));

        // Stays empty when AI filling is off, so no description paragraphs are produced.
        var actionDescriptions = new Dictionary<Guid, string>();

        if (exportParams.UseAiFilling)
        {
            var processResult = await aiClassificationService.ClassifyActionsAndProcess(nodeActions, ct);
            body.ReplaceText("ОписаниеПроцесса", processResult.ProcessDescription);
            // DistinctBy keeps the first description per ActionId, so ToDictionary cannot hit a
            // duplicate key.
            actionDescriptions = processResult.Actions.DistinctBy(a => a.ActionId).ToDictionary(a => a.ActionId, a => a.ActionDescription);
        }
        else
        {
            // Without AI filling, the description template is removed at once so its placeholder
            // does not stay in the output.
            actionDescriptionTemplate.RemoveIfParentExists();
        }


        // New content goes after the image template if there is one, otherwise after the step
        // template. Each InsertAfter result becomes the next anchor, so paragraphs appear in
        // generation order.
        OpenXmlElement insertPoint = imageTemplate ?? stepTemplate;
        // Gives each embedded image a distinct relationship id: ReqImg0, ReqImg1 and so on.
        int imgCounter = 0;

        foreach (var node in nodes)
        {
            // Action clone
            var currentActionNodeParagraph = (Paragraph)actionTemplate.CloneNode(true);
            var currentNodeStepItem = stepItems.First(x => x.ActionId == node.ActionId);
            // A positive VariantNumber prefixes the action name with a variant label. For example,
            // variant 2 puts that label with the number 2 before the name; zero or less keeps the
            // bare name.
            currentActionNodeParagraph.ReplaceText("ШагДействиеИнициализация", currentNodeStepItem.VariantNumber > 0 ? $"Вариант {currentNodeStepItem.VariantNumber}. {node.Action.Name}" : node.Action.Name);
            insertPoint = body.InsertAfter(currentActionNodeParagraph, insertPoint);

            // Action Description clone
            if (exportParams.UseAiFilling && actionDescriptions.TryGetValue(node.Id, out var description))
            {
                var actionDescriptionParagraph = (Paragraph)actionDescriptionTemplate.CloneNode(true);
                actionDescriptionParagraph.ReplaceText("ОписаниеДействия", description);
                insertPoint = body.InsertAfter(actionDescriptionParagraph, insertPoint);
            }

            if (!nodeActions.TryGetValue(node.Id, out var events)) continue;

            foreach (var evt in events)
            {
                // Event paragraph
                var step = (Paragraph)stepTemplate.CloneNode(true);
                step.ReplaceText("ШагИнициализация", GetEventReadLine(evt));
                insertPoint = body.InsertAfter(step, insertPoint);

                // Optional Screenshot
                if (evt.ScreenshotId is not null && imageTemplate is not null)
                {
                    var screenshot = await _dbContext.TaskRecordScreenshots
                        .FirstOrDefaultAsync(x => x.Id == evt.ScreenshotId, ct);

                    // An event whose screenshot row is missing still keeps its text paragraph but
                    // gets no image.
                    if (screenshot is not null)
                    {
                        var drawing = imageTemplate.CloneNode(true);
                        var id = $"ReqImg{imgCounter++}";

                        // The image part is registered under the id first, then the cloned
                        // drawing's blip is pointed at that same id so it shows that image.
                        AddImageToPart(wordDoc, screenshot.Bytes, id);
                        UpdateBlipId(drawing, id);

                        insertPoint = body.InsertAfter(drawing, insertPoint);
                    }
                }
            }
        }

        // Templates are removed only after every clone has been made from them.
        actionTemplate.RemoveIfParentExists();
        actionDescriptionTemplate.RemoveIfParentExists();
        stepTemplate.RemoveIfParentExists();
        imageTemplate?.RemoveIfParentExists();
    }



    /// <summary>
    /// The project name replaces two placeholder spellings. PsuFact is rounded to five decimals in
    /// the current culture, so 1.234567 becomes 1.23457, or 1,23457 where comma is the decimal
    /// separator.
    /// </summary>
    private static void ReplaceBasicInfo(Body body, TaskRecorderProject project, ExtendedFteProcessEstimate fteEst)
    {
        body.ReplaceText("<Название процесса>", project.Name);
        body.ReplaceText("НазваниеПроцесса", project.Name);

        var pshefact = double.Round(fteEst.PsuFact, 5).ToString(CultureInfo.CurrentCulture);
        body.ReplaceText("ПШЕФакт", pshefact);
    }

    /// <summary>
    /// Returns the raw EventMask if Type is not an EventType name. For the click cases, TargetName
    /// is appended in parentheses only when it is non-empty and differs from Info. For example,
    /// Info "OK" with TargetName "Dialog" yields the formatted click text plus " (Dialog)".
    /// </summary>
    private string GetEventReadLine(TaskRecorderProjectLogEvent logEvent)
    {
        var sb = new StringBuilder();

        if (!Enum.TryParse<EventType>(logEvent.Type, out var eventType))
            return logEvent.EventMask;

        switch (eventType)
        {
            case EventType.LeftClick:
                sb.Append(string.Format(_localizer["LeftClickOnTemplate"], logEvent.Info));
                if (!string.IsNullOrEmpty(logEvent.TargetName) && logEvent.TargetName != logEvent.Info)
                    sb.Append($" ({logEvent.TargetName})");
                break;
            case EventType.RightClick:
                sb.Append(string.Format(_localizer["RightClickOnTemplate"], logEvent.Info));
                if (!string.IsNullOrEmpty(logEvent.TargetName) && logEvent.TargetName != logEvent.Info)
                    sb.Append($" ({logEvent.TargetName})");
                break;
            case EventType.LeftDblClick:
                sb.Append(string.Format(_localizer["DoubleClickOnTemplate"], logEvent.Info));
                if (!string.IsNullOrEmpty(logEvent.TargetName) && logEvent.TargetName != logEvent.Info)
                    sb.Append($" ({logEvent.TargetName})");
                break;
            case EventType.MouseWheelUp:
            // Both wheel directions produce the same localized scrolling text, with no event
            // detail.
            case EventType.MouseWheelDown:
                sb.Append(_localizer["ScrollingMouseWheel"].Value);
                break;
            case EventType.TypeInto:
                sb.Append(string.Format(_localizer["KeyboardInputTemplate"], logEvent.Info));
                break;
            default:
                sb.Append(logEvent.EventMask);
                break;
        }

        return sb.ToString();
    }


    /// <summary>
    /// Maps linked to the project are processed one after another. The first map with no resolvable
    /// branch throws NotFoundException and discards canvases already loaded.
    /// </summary>
    public async Task<List<MapDto>> GetCompletedExportNodesData(Guid projectId, UserDto userDto, CancellationToken ct = default)
    {
        var mapIds = await _dbContext.Maps
            .Include(m => m.TaskRecorderProjects)
            .Where(m => m.TaskRecorderProjects.Any(p => p.Id == projectId))
            .Select(m => m.Id)
            .ToListAsync();

        var mapDtos = new List<MapDto>();

        foreach (var mapId in mapIds)
        {
            var branchId = await branchResolver.ResolveBranchAsync(mapId, ct);

            if (!branchId.HasValue)
                throw new NotFoundException("No branch found for map.");
            
            if (branchId.HasValue)
            {
                var mapDto = await mapCanvasQueryService.GetCanvasAsync(mapId, branchId.Value, userDto, ct);
                mapDtos.Add(mapDto);
            }
        }

        return mapDtos;
    }

    #region Full Export

    /// <summary>
    /// Each event becomes a left-aligned paragraph that is then marked. A screenshot, if present,
    /// is fetched through the task record service and added, followed by a new paragraph.
    /// </summary>
    private async Task Render(ICollection<TaskRecorderProjectLogEvent> source, XWPFDocument doc)
    {
        foreach (var cur in source)
        {
            var p = doc.CreateAndReturnParagraph(ParagraphAlignment.LEFT);
            p.AddAndReturnText(GetEventReadLine(cur), underline: UnderlinePatterns.None);
            p.SetMark();

            if (cur.ScreenshotId != null)
            {
                var bytesImage = await taskRecordService.GetTaskRecordScreenshot(cur.ScreenshotId.Value);
                doc.AddImage(bytesImage);
                var img = doc.CreateAndReturnParagraph(ParagraphAlignment.LEFT);
                img.AddAndReturnText("", 14, underline: UnderlinePatterns.None);
            }
        }
    }

    /// <summary>
    /// Rows with a null project id are filtered out before Contains is checked against the
    /// requested project ids.
    /// </summary>
    public Task<int> CountEventLogProcesses(ExportEventLogRequestDto dto) => 
        _dbContext.UniversalRecorderProcesses.Where(x => x.TaskRecorderProjectId != null && dto.ProjectsIds.Contains(x.TaskRecorderProjectId.Value)).CountAsync();

    #endregion
}
