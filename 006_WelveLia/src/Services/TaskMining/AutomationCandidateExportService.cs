/*
 * Builds a Word development assignment document for one recording of an automation candidate. It
 * loads the candidate's details and the recording's events, turns the visible events into step
 * lines and fills a .docx template held in memory. Placeholder text is replaced, and info systems,
 * the high-level flow, a BPMN image and per-step paragraphs with screenshots are inserted through
 * DarDocumentSections before the document is cleaned up and saved. When AI filling is on, the AI
 * service describes the programs and classifies the events, which supplies the process description
 * and the first action's description. After saving, the export is written to the security audit
 * log and a first-occurrence milestone is recorded, then the bytes are returned.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GPT.Core.Models;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.OpenXMLTools.Extensions;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.Services.TaskMining.Export;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Generates a Development Assignment Record (ТЗ) from an automation candidate's record.
/// When AI filling is requested, the record classification feeds the ТЗ description
/// and the info systems are described by the AI service.
/// </summary>
public class AutomationCandidateExportService
{
    /// <summary>
    /// The candidate service supplies details, events and the record list, while the task record
    /// service is used only to fetch screenshots.
    /// </summary>
    private readonly IAutomationCandidateService _candidateService;
    private readonly IAiClassificationService _aiClassificationService;
    private readonly ITaskRecordService _taskRecordService;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly ITtvMilestoneRecorder _ttvMilestoneRecorder;

    /// <summary>Initializes a new instance of the <see cref="AutomationCandidateExportService"/> class.</summary>
    public AutomationCandidateExportService(
        IAutomationCandidateService candidateService,
        IAiClassificationService aiClassificationService,
        ITaskRecordService taskRecordService,
        ISecurityAuditService securityAuditService,
        ITtvMilestoneRecorder ttvMilestoneRecorder)
    {
        _candidateService = candidateService;
        _aiClassificationService = aiClassificationService;
        _taskRecordService = taskRecordService;
        _securityAuditService = securityAuditService;
        _ttvMilestoneRecorder = ttvMilestoneRecorder;
    }

    /// <summary>Exports the ТЗ document for the candidate's record.</summary>
    public async Task<byte[]> ExportAsync(ExportCandidateDasDto dto, CancellationToken cancellationToken)
    {
        // Both lookups throw NotFoundException on null, so a missing candidate is reported before
        // the record's events are fetched.
        var candidateDetails = await _candidateService.GetDetailsAsync(dto.CandidateId, cancellationToken)
            ?? throw new NotFoundException("Кандидат на автоматизацию не найден");

        var events = await _candidateService.GetRecordEventsAsync(dto.CandidateId, dto.RecordId, cancellationToken)
            ?? throw new NotFoundException("Запись не найдена");

        // Hidden events are dropped here, so a record whose events are all hidden is refused with
        // a bad request instead of producing a document with no steps.
        var steps = BuildSteps(events);
        if (steps.Count == 0)
        {
            throw new BadRequestException("В записи не осталось видимых событий для ТЗ");
        }

        // Programs description and, optionally, record classification feed the ТЗ.
        var systems = await DescribeInfoSystemsAsync(events, dto.UseAiFilling, cancellationToken);
        // Classification runs only with AI filling. When it is null, the description falls back to
        // the candidate's own description and no action description paragraph is added.
        var classification = dto.UseAiFilling ? await ClassifyRecordAsync(events, cancellationToken) : null;
        var actionName = await GetRecordActionNameAsync(dto, candidateDetails, cancellationToken);

        // The culture-specific template path is tried first, and the Russian template under
        // wwwroot is used when that file does not exist.
        var pathToFile = Constants.ExportDasWordTemplate.GetPathByCulture();

        if (!File.Exists(pathToFile))
        {
#pragma warning disable S1075
            pathToFile = "wwwroot/Export/Word/ru/DAS_Template.docx";
#pragma warning restore S1075
        }

        var templateBytes = await File.ReadAllBytesAsync(pathToFile, cancellationToken);

        // The template bytes are copied into a writable stream so the document is edited in memory
        // and the template file on disk stays unchanged.
        using var memoryStream = new MemoryStream();
        memoryStream.Write(templateBytes, 0, templateBytes.Length);

        // The document is disposed at the end of this block, before ToArray below, so that every
        // change is written into the memory stream.
        using (var wordDoc = WordprocessingDocument.Open(memoryStream, true))
        {
            var body = wordDoc.MainDocumentPart?.Document.Body
                ?? throw new InternalServerException("Template not found");

            var name = DarDocumentSections.SanitizeXmlText(candidateDetails.Name);

            // The process name replaces two placeholder spellings. The description placeholder
            // takes the AI description first, then the candidate description, then empty text, and
            // the fact placeholder gets a dash.
            body.ReplaceText("<Название процесса>", name);
            body.ReplaceText("НазваниеПроцесса", name);
            body.ReplaceText(
                "ОписаниеПроцесса",
                DarDocumentSections.SanitizeXmlText(
                    classification?.ProcessDescription ?? candidateDetails.Description ?? string.Empty));
            body.ReplaceText("ПШЕФакт", "—");

            // CleanupDocument runs last, after every section is filled, with the page-break and
            // page-number options from the request.
            DarDocumentSections.FillInfoSystems(body, systems);
            DarDocumentSections.FillHighLevelSteps(body, candidateDetails.Snapshot.Flow);
            DarDocumentSections.AddBpmnDiagram(wordDoc, body, dto.ImageData);
            await FillDetailedStepsAsync(
                wordDoc, body, actionName, steps,
                classification?.Actions.FirstOrDefault()?.ActionDescription);
            DarDocumentSections.CleanupDocument(wordDoc, body, dto.BreakPages, dto.NumbersInPages);

            wordDoc.Save();
        }

        // Audit and milestone entries are written only after the document was generated, because
        // any exception above skips them.
        await _securityAuditService.LogInfo(
            new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Export,
                ActionResult = AuditOperationResult.Success,
                Resource = candidateDetails.Name,
                ResourceId = candidateDetails.Id.ToString(),
                Message = $"Exporting DAR for automation candidate {candidateDetails.Name}",
            },
            default);
        await _ttvMilestoneRecorder.RecordFirstOccurrence(
            candidateDetails.Id, TtvMilestoneType.RpaDasExported, cancellationToken);

        return memoryStream.ToArray();
    }

    /// <summary>
    /// Keeps event order, skips hidden events and pairs each composed line with the event's
    /// optional screenshot id. For example, three events with the middle one hidden yield two
    /// lines.
    /// </summary>
    internal static IReadOnlyList<CandidateStepLine> BuildSteps(IReadOnlyList<AutomationCandidateEventDto> events) =>
        events
            .Where(userEvent => !userEvent.IsHidden)
            .Select(userEvent => new CandidateStepLine(ComposeLine(userEvent), userEvent.ScreenshotId))
            .ToList();

    /// <summary>
    /// Program names come from visible events, cut at the first slash, sanitized and de-duplicated
    /// with case-sensitive string equality. For example, "excel.exe/Book1" and "excel.exe" produce
    /// a single entry "excel.exe".
    /// </summary>
    internal static IReadOnlyList<string> CollectInfoSystems(IReadOnlyList<AutomationCandidateEventDto> events) =>
        events
            .Where(userEvent => !userEvent.IsHidden && !string.IsNullOrWhiteSpace(userEvent.ProcessName))
            .Select(userEvent => DarDocumentSections.SanitizeXmlText(userEvent.ProcessName!.Split('/')[0]))
            .Distinct()
            .ToList();

    /// <summary>
    /// A line is a gesture (control type plus quoted content) and a context (window title plus
    /// process name in parentheses), joined by a dash. For example, Button, Save, window Report and
    /// process excel.exe give Button «Save» — Report (excel.exe). Without a window title the
    /// process name stands alone, and with no gesture only the context is returned.
    /// </summary>
    private static string ComposeLine(AutomationCandidateEventDto userEvent)
    {
        var gestureBuilder = new StringBuilder(userEvent.ControlType ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(userEvent.ControlContent))
        {
            gestureBuilder.Append($" «{userEvent.ControlContent}»");
        }

        var contextBuilder = new StringBuilder(userEvent.WindowTitle ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(userEvent.ProcessName))
        {
            contextBuilder.Append(contextBuilder.Length > 0 ? " (" + userEvent.ProcessName + ")" : userEvent.ProcessName);
        }

        var gesture = gestureBuilder.ToString().Trim();
        var context = contextBuilder.ToString().Trim();
        if (gesture.Length == 0)
        {
            return context;
        }

        return DarDocumentSections.SanitizeXmlText(context.Length == 0 ? gesture : gesture + " — " + context);
    }

    /// <summary>
    /// Programs description: AI-generated when requested, otherwise the bare program names.
    /// </summary>
    private async Task<IReadOnlyList<ProjectSystemDto>> DescribeInfoSystemsAsync(
        IReadOnlyList<AutomationCandidateEventDto> events,
        bool useAiFilling,
        CancellationToken cancellationToken)
    {
        var systems = CollectInfoSystems(events).ToList();

        // Without AI filling, each program is paired with an empty description.
        return useAiFilling
            ? await _aiClassificationService.GetProgramsDescription(systems, cancellationToken)
            : systems.Select(system => new ProjectSystemDto(system, string.Empty)).ToList();
    }

    /// <summary>GPT record classification over the candidate's visible events.</summary>
    private Task<ClassificationProcessResult?> ClassifyRecordAsync(
        IReadOnlyList<AutomationCandidateEventDto> events,
        CancellationToken cancellationToken)
    {
        // Only visible events are passed, mapped to log events and ordered by event time, because
        // the classifier takes ordered sequences.
        var logEvents = events
            .Where(userEvent => !userEvent.IsHidden)
            .Select(userEvent => new TaskRecorderProjectLogEvent
            {
                EventTime = userEvent.EventTime,
                TargetName = userEvent.ControlType,
                Info = userEvent.ControlContent,
                ProcessName = userEvent.ProcessName,
            })
            .OrderBy(logEvent => logEvent.EventTime);

        // The classifier takes a dictionary of sequences, so the single record is wrapped under a
        // fresh random key that carries no identity.
        var logDictionary = new Dictionary<Guid, IOrderedEnumerable<TaskRecorderProjectLogEvent>>
        {
            [Guid.NewGuid()] = logEvents,
        };

        return _aiClassificationService.ClassifyActionsAndProcess(logDictionary, cancellationToken);
    }

    private async Task<string> GetRecordActionNameAsync(
        ExportCandidateDasDto dto,
        AutomationCandidateDetailsDto details,
        CancellationToken cancellationToken)
    {
        // The series title of the matching record becomes the action heading. If the record is not
        // listed or its title is null, the candidate name is used.
        var records = await _candidateService.GetRecordsAsync(dto.CandidateId, cancellationToken);
        return records.FirstOrDefault(record => record.RecordId == dto.RecordId)?.SeriesTitle
            ?? details.Name;
    }

    /// <summary>Detailed steps with their screenshots.</summary>
    private async Task FillDetailedStepsAsync(
        WordprocessingDocument wordDoc,
        Body body,
        string actionName,
        IReadOnlyList<CandidateStepLine> steps,
        string? actionDescription)
    {
        // All three marker paragraphs must exist, otherwise nothing is inserted and the markers
        // remain. The image template is optional and is the next paragraph sibling after the step
        // marker.
        var actionTemplate = body.FindParagraphByText("ШагДействиеИнициализация");
        var actionDescriptionTemplate = body.FindParagraphByText("ОписаниеДействия");
        var stepTemplate = body.FindParagraphByText("ШагИнициализация");
        var imageTemplate = stepTemplate?.NextSibling<Paragraph>();
        if (actionTemplate is null || stepTemplate is null || actionDescriptionTemplate is null)
        {
            return;
        }

        // Each insertion returns the new element, which becomes the next anchor, so the action
        // heading, its description and the steps appear in order after the image template or the
        // step marker.
        OpenXmlElement insertPoint = imageTemplate ?? stepTemplate;

        var actionParagraph = (Paragraph)actionTemplate.CloneNode(true);
        actionParagraph.ReplaceText("ШагДействиеИнициализация", DarDocumentSections.SanitizeXmlText(actionName));
        insertPoint = body.InsertAfter(actionParagraph, insertPoint);

        if (!string.IsNullOrWhiteSpace(actionDescription))
        {
            var actionDescriptionParagraph = (Paragraph)actionDescriptionTemplate.CloneNode(true);
            actionDescriptionParagraph.ReplaceText(
                "ОписаниеДействия",
                DarDocumentSections.SanitizeXmlText(actionDescription));
            insertPoint = body.InsertAfter(actionDescriptionParagraph, insertPoint);
        }

        // The counter advances only when a screenshot is actually added, so image literals run
        // ReqImg0, ReqImg1 and so on with no gaps. For example, screenshots on the first and third
        // steps get ReqImg0 and ReqImg1.
        var imageCounter = 0;
        foreach (var step in steps)
        {
            var stepParagraph = (Paragraph)stepTemplate.CloneNode(true);
            stepParagraph.ReplaceText("ШагИнициализация", step.Text);
            insertPoint = body.InsertAfter(stepParagraph, insertPoint);

            if (imageTemplate is null)
            {
                continue;
            }

            // Steps without a screenshot id, or whose screenshot is not found, get no image
            // paragraph.
            var imageBytes = step.ScreenshotId is {} screenshotId
                ? await TryGetScreenshotAsync(screenshotId)
                : null;
            if (imageBytes is null)
            {
                continue;
            }

            var imageParagraph = (OpenXmlElement)imageTemplate.CloneNode(true);
            var replaceImageLiteral = $"ReqImg{imageCounter++}";
            // The image is added to the package under the literal, and the cloned paragraph's
            // picture reference is pointed at it.
            DarDocumentSections.AddImageToPart(wordDoc, imageBytes, replaceImageLiteral);
            DarDocumentSections.UpdateBlipId(imageParagraph, replaceImageLiteral);
            insertPoint = body.InsertAfter(imageParagraph, insertPoint);
        }

        // The original marker paragraphs are removed only after all clones are inserted, because
        // they serve as the first insertion anchor and as clone sources.
        actionTemplate.RemoveIfParentExists();
        actionDescriptionTemplate.RemoveIfParentExists();
        stepTemplate.RemoveIfParentExists();
        imageTemplate?.RemoveIfParentExists();
    }

    /// <summary>A missing screenshot degrades to a text-only step, never an export failure.</summary>
    private async Task<byte[]?> TryGetScreenshotAsync(Guid screenshotId)
    {
        try
        {
            // Only NotFoundException is caught, so other errors from the screenshot fetch still
            // end the export.
            return await _taskRecordService.GetTaskRecordScreenshot(screenshotId, 100);
        }
        catch (NotFoundException)
        {
            return null;
        }
    }
}
