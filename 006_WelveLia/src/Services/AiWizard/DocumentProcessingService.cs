/*
 * Runs one AI-wizard job as a Hangfire background job on the "ai-processing" queue, turning
 * uploaded files into process maps. Each file is downloaded from external storage to a temp file,
 * converted to markdown by a chain of format processors, and split into fragments. In BPMN mode
 * each file becomes one whole-document graph from the map generator. Otherwise diagram images are
 * recognized separately, and fragments go through boundary detection and per-process extraction of
 * steps, events, gateways, roles and data objects, followed by pool assignment. Maps then get
 * notation layout and are cached for 24 hours before the job is marked complete, with progress
 * pushed to a SignalR group per job throughout.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Common.Caching;
using WelveLia.Common;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Ai.Models;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.AI.Models;
using WelveLia.AI.Services;
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.AI;
using Newtonsoft.Json;
using WelveLia.Infrastructure.Ai.Interfases;
using WelveLia.Infrastructure.Ai.Services.FileProcessors;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Ai.Services.Verification;
using WelveLia.AI.Infrastructure;
using WelveLia.Services.ExternalStorage;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Hangfire places jobs for this class on the "ai-processing" queue, so only servers that listen on
/// that queue pick them up.
/// </summary>
[Queue("ai-processing")]
public class DocumentProcessingService : IDocumentProcessingService
{
    private readonly ILogger<DocumentProcessingService> _logger;
    private readonly IHubContext<ActionHub> _hubContext;
    private readonly IExternalStorageService _storageService;
    private readonly ILLMService _llmService;
    private readonly IDocumentFragmentationService _fragmentationService;
    /// <summary>
    /// Head of the docx → pdf → text → markdown processor chain built in the constructor; every
    /// file is handed to this head, never to a later link directly.
    /// </summary>
    private readonly IFileProcessor _fileProcessorChain;
    /// <summary>
    /// Holds the persisted job status; progress, completion, cancellation and failure are all
    /// written here in addition to the SignalR broadcasts.
    /// </summary>
    private readonly IProcessingStatusManager _statusManager;
    private readonly ProcessBoundaryExtractionService _boundaryExtractionService;
    private readonly ProcessStepExtractionService _stepExtractionService;
    private readonly ProcessElementsExtractionService _elementsExtractionService;
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Used only to load notations with their element styles and connectors when laying out maps.
    /// </summary>
    private readonly PSDatabaseContext _psDatabaseContext;
    private readonly NotationLayoutStrategyFactory _layoutStrategyFactory;
    private readonly HybridPipelineService _hybridPipeline;
    private readonly BpmnComplianceNormalizer _bpmnNormalizer;
    /// <summary>
    /// Shared by image-based diagram recognition and by the BPMN source reader, which is
    /// constructed per file with this extractor and the chat client.
    /// </summary>
    private readonly WelveLia.Infrastructure.Ai.Services.ImageExtraction.IDocumentImageExtractor _imageExtractor;
    private readonly WelveLia.Infrastructure.Ai.Services.DiagramExtraction.DiagramVisionExtractionService _diagramVisionExtractor;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly WelveLia.AI.Services.MapGeneration.IProcessMapGenerator _processMapGenerator;
    private readonly IChatClient _chatClient;

    /// <summary>
    /// Only stores the injected services; the processor chain is the one piece of state built here,
    /// and it is rebuilt for every instance the container creates.
    /// </summary>
    public DocumentProcessingService(
        ILogger<DocumentProcessingService> logger,
        IHubContext<ActionHub> hubContext,
        IExternalStorageService storageService,
        ILLMService llmService,
        IDocumentFragmentationService fragmentationService,
        IProcessingStatusManager statusManager,
        ProcessBoundaryExtractionService boundaryExtractionService,
        ProcessStepExtractionService stepExtractionService,
        ProcessElementsExtractionService elementsExtractionService,
        ICacheService cacheService,
        PSDatabaseContext psDatabaseContext,
        NotationLayoutStrategyFactory layoutStrategyFactory,
        HybridPipelineService hybridPipeline,
        BpmnComplianceNormalizer bpmnNormalizer,
        WelveLia.Infrastructure.Ai.Services.ImageExtraction.IDocumentImageExtractor imageExtractor,
        WelveLia.Infrastructure.Ai.Services.DiagramExtraction.DiagramVisionExtractionService diagramVisionExtractor,
        IStringLocalizer<SharedResource> localizer,
        WelveLia.AI.Services.MapGeneration.IProcessMapGenerator processMapGenerator,
        IChatClient chatClient)
    {
        _logger = logger;
        _hubContext = hubContext;
        _storageService = storageService;
        _llmService = llmService;
        _fragmentationService = fragmentationService;
        _statusManager = statusManager;
        _boundaryExtractionService = boundaryExtractionService;
        _stepExtractionService = stepExtractionService;
        _elementsExtractionService = elementsExtractionService;
        _cacheService = cacheService;
        _psDatabaseContext = psDatabaseContext;
        _layoutStrategyFactory = layoutStrategyFactory;
        _hybridPipeline = hybridPipeline;
        _bpmnNormalizer = bpmnNormalizer;
        _imageExtractor = imageExtractor;
        _diagramVisionExtractor = diagramVisionExtractor;
        _localizer = localizer;
        _processMapGenerator = processMapGenerator;
        _chatClient = chatClient;

        // Set up file processor chain
        _fileProcessorChain = SetupFileProcessorChain();
    }

    /// <summary>
    /// Top-level job entry point. Cancellation ends in a "cancelled" status and a ProcessingFailed
    /// message without rethrowing. Any other exception marks the job failed, notifies clients with
    /// a generic localized text and is rethrown, so the job itself ends as failed.
    /// </summary>
    public async Task ProcessDocumentsAsync(ProcessingJobDto job, ProcessingOptionsDto options, CancellationToken ct)
    {
        _logger.LogInformation(
            "Starting document processing for job {JobId} with {FileCount} files",
            job.JobId, job.FileIds.Count);

        try
        {
            // A missing status record is tolerated: the job still runs, only the switch to
            // Processing is skipped.
            var status = await _statusManager.GetStatusAsync(job.JobId, ct);
            if (status != null)
            {
                status.Status = ProcessingStatus.Processing;
                await _statusManager.SetStatusAsync(job.JobId, status, ct);
            }

            // Fixed one-second pause that observes the token, so a cancellation arriving here
            // already goes through the cancelled branch below.
            await Task.Delay(1000, ct);

            await NotifyProgress(job.JobId, "Инициализация", "Подготовка к обработке документов...", 0, ct: ct);

            // Counts only files that produced non-empty content and were fragmented; it drives
            // progress bands and the "file n of m" numbers, so a skipped or failed file does not
            // advance it.
            var processedFiles = 0;
            // Summed markdown length, used only to explain an empty result through
            // BuildEmptyResultReason.
            var totalMarkdownChars = 0;
            var allFragments = new List<DocFragment>();
            var allProcessMaps = new List<ProcessMapDto>();
            // Case-insensitive match on "BPMN" switches the whole pipeline: whole-document graph
            // per file, no image recognition, no fragment-based extraction, and any per-file error
            // aborts the job.
            var verifiedBpmn = string.Equals(options.PreferredNotation, "BPMN", StringComparison.OrdinalIgnoreCase);
            // Image-recognized maps are kept apart from the text maps so they survive a failed
            // text extraction and are appended afterwards.
            var imageProcessMaps = new List<ProcessMapDto>();

            foreach (var fileId in job.FileIds)
            {
                try
                {
                    // Checked per file so a cancellation stops before the next download instead of
                    // after the whole loop.
                    ct.ThrowIfCancellationRequested();

                    var fileName = await GetFileNameAsync(fileId, ct);
                    // Download stage occupies 5–15%. With 1 of 4 files done: 5 + (15 − 5) × 0.25 =
                    // 7.5, truncated to 7.
                    await NotifyProgress(job.JobId, "Загрузка документов", $"Загружаем {fileName}...",
                        CalculateProgress(processedFiles, job.FileIds.Count, 5, 15),
                        fileName, processedFiles + 1, job.FileIds.Count, ct);

                    // Download file from external storage to temporary location
                    var filePath = await DownloadFileAsync(fileId, ct);

                    try
                    {
                        // Diagram images are recognized from the raw file before text conversion;
                        // this is best-effort and returns whatever maps it managed to build.
                        if (!verifiedBpmn)
                        {
                            var imageMaps = await ExtractMapsFromImagesAsync(
                                job.JobId, filePath, fileName, processedFiles, job.FileIds.Count, ct);
                            imageProcessMaps.AddRange(imageMaps);
                        }

                        // Process file using chain
                        await NotifyProgress(job.JobId, "Анализ содержимого", $"Анализируем содержимое {fileName}...",
                            CalculateProgress(processedFiles, job.FileIds.Count, 15, 40),
                            fileName, processedFiles + 1, job.FileIds.Count, ct);

                        // Markdown produced by the processor chain; it can be empty, which is
                        // handled after the BPMN branch.
                        var markdownContent = await _fileProcessorChain.ProcessFileAsync(filePath, ct);
                        ProcessMapCreationResult? documentGraphResult = null;
                        if (verifiedBpmn)
                        {
                            // Reader is built per file and rewrites the markdown from the file and
                            // its images before the graph is generated.
                            var bpmnSourceReader = new BpmnDocumentSourceReader(_imageExtractor, _chatClient);
                            markdownContent = await bpmnSourceReader.ReadAsync(filePath, fileName, markdownContent, ct);
                            // Whole-document graph in BPMN notation; an unsuccessful result is
                            // turned into an InvalidOperationException that the verifiedBpmn catch
                            // below rethrows, failing the entire job.
                            documentGraphResult = await _processMapGenerator.BuildGraphFromDocumentAsync(
                                markdownContent, "BPMN", options.Language, ct);
                            if (!documentGraphResult.IsSuccess)
                                throw new InvalidOperationException(string.Join("; ", documentGraphResult.Errors));
                            // Tags the graph with the file it came from, since in this mode one
                            // map corresponds to one file.
                            documentGraphResult.AbstractGraph.SourceFileName = fileName;
                            allProcessMaps.Add(documentGraphResult.AbstractGraph);
                        }

                        // In BPMN mode the graph has already been added by this point, so an empty
                        // text here only skips fragmenting, not the map.
                        if (string.IsNullOrEmpty(markdownContent))
                        {
                            _logger.LogWarning("Failed to process file {FileId}: empty content", fileId);
                            // The continue runs inside the inner try, so the finally still deletes
                            // the temp file.
                            continue;
                        }

                        totalMarkdownChars += markdownContent.Length;

                        // Create document fragments (и в режиме непроверенного текста, и в режиме документа — фрагменты сохраняются для истории)
                        var fragments = await CreateDocumentFragmentsAsync(markdownContent, fileId, fileName, ct);
                        // Fragments from every file are gathered in one list and saved together
                        // after the loop.
                        allFragments.AddRange(fragments);

                        processedFiles++;
                    }
                    finally
                    {
                        // Clean up temporary file
                        if (File.Exists(filePath))
                        {
                            // Runs on success, on continue and on exceptions, so temp files never
                            // accumulate per file; only a file that was actually written is
                            // deleted.
                            File.Delete(filePath);
                        }
                    }
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("EmbeddingGenerator"))
                {
                    // Matched by message text. This catch comes before the generic handlers, so an
                    // embedding-configuration error aborts the whole job even in text mode, where
                    // other per-file errors are only logged.
                    _logger.LogError(ex, "Critical configuration error while processing file {FileId}", fileId);
                    // Критическая ошибка конфигурации - прерываем всю обработку даже при частичной обработке
                    throw new InvalidOperationException("Сервис генерации эмбеддингов не настроен. Проверьте настройки ИИ в системе администрирования.", ex);
                }
                catch (CryptographicException ex)
                {
                    _logger.LogError(ex, "Cryptographic error while processing file {FileId}", fileId);
                    // Credential decryption failures are fatal for every file, so they are
                    // rethrown with an administrative hint instead of being skipped per file.
                    throw new InvalidOperationException("Ошибка расшифровки учётных данных ИИ. Необходимо повторно сохранить настройки ИИ в системе администрирования.", ex);
                }
                catch (OperationCanceledException)
                {
                    // Let through unchanged so the outer handler marks the job cancelled instead
                    // of failed.
                    throw;
                }
                catch (Exception) when (verifiedBpmn)
                {
                    // In BPMN mode a failure on any file fails the job; the filter runs before the
                    // generic catch, which would otherwise swallow the error.
                    throw;
                }
                catch (Exception ex)
                {
                    // Text mode only: the file is skipped and the loop continues; its fragments
                    // and maps are simply absent from the result.
                    _logger.LogError(ex, "Error processing file {FileId}", fileId);
                    // Продолжаем обработку других файлов (при непроверенном тексте)
                }
            }

            await NotifyProgress(job.JobId, "Построение карт процессов", "Сохраняем фрагменты документов...", 40, ct: ct);

            // Save fragments first
            if (allFragments.Count > 0)
            {
                // Fragments are persisted before extraction starts; SaveResultsAsync later passes
                // the same list to SaveFragmentsAsync again.
                await _fragmentationService.SaveFragmentsAsync(allFragments, ct);
                _logger.LogInformation("Saved {FragmentCount} fragments to database", allFragments.Count);
            }

            await NotifyProgress(job.JobId, "Построение карт процессов", "Извлекаем границы процессов...", 50, ct: ct);

            // Extract process maps from fragments (document notation path — текст распознан по-настоящему)
            var funnel = new ExtractionFunnel();
            // In BPMN mode allProcessMaps already holds the per-file graphs and the funnel
            // counters stay at zero.
            if (!verifiedBpmn)
            {
                try
                {
                    // Assignment replaces the list, so this path's maps are only the
                    // text-extracted ones; image maps are added below.
                    allProcessMaps = await ExtractProcessMapsFromFragmentsAsync(
                        job.JobId, allFragments, options, funnel, ct);
                }
                catch (Exception textEx) when (
                    textEx is not OperationCanceledException && imageProcessMaps.Count > 0)
                {
                    // Reached only when image maps exist; without them the exception propagates to
                    // the outer handler and the job fails. allProcessMaps stays at its previous
                    // content, which is empty in this mode.
                    _logger.LogWarning(textEx,
                        "Text extraction failed for job {JobId}; preserving {ImageMapCount} recognized diagram maps",
                        job.JobId, imageProcessMaps.Count);
                    // Sends the same 85% "extraction finished" message the normal path sends, so
                    // clients see a consistent sequence.
                    await NotifyProgress(job.JobId, "Построение карт процессов",
                        _localizer["Извлечение процессов завершено..."], 85, ct: ct);
                }
            }

            if (imageProcessMaps.Count > 0)
            {
                // Appended after the text maps, so the text maps keep their order at the front of
                // the result.
                allProcessMaps.AddRange(imageProcessMaps);
                _logger.LogInformation("Added {ImageMapCount} map(s) recognized from document images",
                    imageProcessMaps.Count);
            }

            _logger.LogInformation("Extracted {MapCount} process maps", allProcessMaps.Count);
            // A reason is produced only for an empty result; with any map present it stays null
            // and the log shows a dash.
            var emptyResultReason = allProcessMaps.Count > 0
                ? null
                : BuildEmptyResultReason(
                    totalMarkdownChars,
                    allFragments.Count,
                    funnel.BoundaryCount,
                    funnel.AfterConfidenceCount);
            // One log line traces how much survived each stage, e.g. chars=5000 -> fragments=12 ->
            // boundaries=3 -> afterConfidence=0 -> maps=0.
            _logger.LogInformation(
                "AI Wizard funnel for job {JobId}: chars={Chars} -> fragments={Fragments} -> boundaries={Boundaries} -> afterConfidence={AfterConfidence} -> maps={Maps}. Reason: {Reason}",
                job.JobId, totalMarkdownChars, allFragments.Count, funnel.BoundaryCount,
                funnel.AfterConfidenceCount, allProcessMaps.Count, emptyResultReason ?? "—");

            // Layout may remove maps from allProcessMaps, so the counts in the result below are
            // taken after this step.
            await NotifyProgress(job.JobId, "Оптимизация результатов", "Оптимизируем результаты...", 90, ct: ct);

            // Optimize results (create implementation maps, apply layout, etc.)
            await OptimizeResultsAsync(allProcessMaps, allFragments, options, ct);

            await NotifyProgress(job.JobId, "Завершение", "Сохраняем результаты...", 95, ct: ct);

            // Save final results to cache
            await SaveResultsAsync(job.JobId, allProcessMaps, allFragments, ct);

            // Complete the job
            var result = new ProcessingResultDto
            {
                JobId = job.JobId,
                ProcessMaps = allProcessMaps,
                DocumentFragments = allFragments.Select(f => new DocumentFragmentDto
                {
                    Id = f.Id,
                    DocumentId = f.DocumentId,
                    Content = f.ContentMd ?? string.Empty,
                    Kind = f.Kind ?? string.Empty,
                    SectionPath = f.SectionPath ?? []
                }).ToList(),
                TotalFragments = allFragments.Count,
                TotalProcessMaps = allProcessMaps.Count,
                Statistics = new ProcessingStatsDto(),
                ProcessingDuration = TimeSpan.FromMinutes(0),
                EmptyResultReason = emptyResultReason
            };

            // Status is stored before the broadcast, so a client reacting to ProcessingCompleted
            // can already read the final result.
            await _statusManager.MarkAsCompletedAsync(job.JobId, result, ct);
            await NotifyCompletion(job.JobId, result, ct);

            _logger.LogInformation(
                "Completed processing job {JobId}. Created {MapCount} maps and {FragmentCount} fragments",
                job.JobId, allProcessMaps.Count, allFragments.Count);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None is used because ct is already cancelled; passing it would
            // make these cleanup calls throw.
            _logger.LogInformation("Processing job {JobId} was cancelled", job.JobId);
            await _statusManager.MarkAsCancelledAsync(job.JobId, CancellationToken.None);
            await NotifyError(job.JobId, "Обработка была отменена", CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Full exception detail goes only to the log; clients and the stored status receive
            // the generic localized message.
            _logger.LogError(ex, "Failed to process job {JobId}", job.JobId);

            var errorMessage = _localizer["Не удалось обработать документы. Повторите попытку."];
            await _statusManager.MarkAsFailedAsync(job.JobId, errorMessage, ct);
            await NotifyError(job.JobId, errorMessage, ct);
            // Rethrown after status and notification so the job itself is recorded as failed.
            throw;
        }
    }

    /// <summary>
    /// Builds a linked chain whose head receives every file; the order docx, pdf, text, markdown is
    /// the order in which processors get a chance at the file.
    /// </summary>
    private static IFileProcessor SetupFileProcessorChain()
    {
        // Create processors
        var docxProcessor = new DocxFileProcessor();
        var pdfProcessor = new PdfFileProcessor();
        var textProcessor = new TextFileProcessor();
        var markdownProcessor = new MarkdownFileProcessor();

        // Build chain
        docxProcessor.SetNextProcessor(pdfProcessor);
        pdfProcessor.SetNextProcessor(textProcessor);
        textProcessor.SetNextProcessor(markdownProcessor);

        // Only the head is returned; the other processors are reachable solely through the links
        // set above.
        return docxProcessor;
    }

    /// <summary>
    /// Writes the progress to the status manager first and then broadcasts it; stage and total
    /// progress carry the same value, so callers pass an overall percentage.
    /// </summary>
    private async Task NotifyProgress(string jobId, string stageName, string currentAction, int progress,
        string? fileName = null, int? currentFileNumber = null, int? totalFiles = null,
        CancellationToken ct = default)
    {
        var progressDto = new ProcessingProgressDto
        {
            StageName = stageName,
            CurrentAction = currentAction,
            StageProgress = progress,
            TotalProgress = progress,
            CurrentFileName = fileName,
            CurrentFileNumber = currentFileNumber,
            TotalFiles = totalFiles
        };

        await _statusManager.UpdateProgressAsync(jobId, progress, progressDto, ct);

        // Only clients joined to this job's group receive the update; the timestamp uses the
        // round-trip "O" format in UTC.
        await _hubContext.Clients.Group(ActionHubConstants.GroupNames.AiWizardJobById(jobId))
            .SendAsync("ProgressUpdated", new
            {
                jobId,
                stage = stageName,
                message = currentAction,
                progress,
                fileName,
                fileIndex = currentFileNumber,
                totalFiles,
                timestamp = DateTime.UtcNow.ToString("O")
            }, ct);
    }

    /// <summary>
    /// Sends the full maps and fragments in the message itself, not just counts, so the client
    /// needs no extra fetch.
    /// </summary>
    private async Task NotifyCompletion(string jobId, ProcessingResultDto result, CancellationToken ct)
    {
        await _hubContext.Clients.Group(ActionHubConstants.GroupNames.AiWizardJobById(jobId))
            .SendAsync("ProcessingCompleted", new
            {
                jobId,
                processMaps = result.ProcessMaps,
                fragments = result.DocumentFragments,
                mapCount = result.TotalProcessMaps,
                fragmentCount = result.TotalFragments,
                statistics = result.Statistics,
                processingDuration = result.ProcessingDuration.TotalSeconds,
                reason = result.EmptyResultReason,
                completedAt = DateTime.UtcNow.ToString("O")
            }, ct);
    }

    /// <summary>
    /// Used for both cancellation and failure; the payload's Error property holds the message text.
    /// </summary>
    private async Task NotifyError(string jobId, string error, CancellationToken ct)
    {
        await _hubContext.Clients.Group(ActionHubConstants.GroupNames.AiWizardJobById(jobId))
            .SendAsync("ProcessingFailed", new
            {
                jobId,
                Error = error,
                timestamp = DateTime.UtcNow.ToString("O")
            }, ct);
    }

    /// <summary>
    /// Linear interpolation within a stage band. Zero files returns the band's maximum instead of
    /// dividing by zero. Example: 2 of 4 files in 15–40 gives 15 + 25 × 0.5 = 27.5, cast to 27.
    /// </summary>
    private static int CalculateProgress(int processedFiles, int totalFiles, int stageMin, int stageMax)
    {
        if (totalFiles == 0) return stageMax;

        var fileProgress = (double)processedFiles / totalFiles;
        return (int)(stageMin + (stageMax - stageMin) * fileProgress);
    }

    /// <summary>
    /// Fetches the whole storage list and scans it for the id. It never throws except on
    /// cancellation; a missing file or a lookup error yields the fallback name
    /// "document_&lt;id&gt;.unknown".
    /// </summary>
    private async Task<string> GetFileNameAsync(Guid fileId, CancellationToken ct)
    {
        // Get file name from external storage service
        try
        {
            var files = await _storageService.GetList(ct);
            var file = files.FirstOrDefault(f => f.Id == fileId);
            if (file != null)
            {
                // The display name is rebuilt from the stored title and extension.
                return $"{file.Title}.{file.Extension}";
            }

            _logger.LogWarning("File {FileId} not found in storage, using fallback name", fileId);
            return $"document_{fileId}.unknown";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error getting file name for {FileId}", fileId);
            return $"document_{fileId}.unknown";
        }
    }

    /// <summary>
    /// Writes the downloaded bytes to a temp file named with a fresh Guid plus the original
    /// extension; the caller owns the returned path and deletes it.
    /// </summary>
    private async Task<string> DownloadFileAsync(Guid fileId, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Downloading file {FileId} from external storage", fileId);

            // Download file from external storage
            var (fileData, fileName) = await _storageService.DownloadAsBytes(fileId, ct);

            var extension = Path.GetExtension(fileName) ?? ".tmp";

            // Save to temporary file
            var tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{extension}");
            await File.WriteAllBytesAsync(tempPath, fileData, ct);

            _logger.LogInformation("File {FileId} downloaded to {TempPath}, size: {Size} bytes",
                fileId, tempPath, fileData.Length);

            return tempPath;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to download file {FileId}", fileId);
            // All non-cancellation failures are wrapped in an InvalidOperationException carrying
            // the original message, which the per-file handlers in ProcessDocumentsAsync then
            // classify.
            throw new InvalidOperationException($"Failed to download file {fileId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Best-effort recognition of diagram images embedded in a file. It only rethrows cancellation
    /// and returns the maps found before any other error.
    /// </summary>
    private async Task<List<ProcessMapDto>> ExtractMapsFromImagesAsync(
        string jobId, string filePath, string fileName,
        int processedFiles, int totalFiles, CancellationToken ct)
    {
        var maps = new List<ProcessMapDto>();

        try
        {
            // The whole file is read into memory because the image extractor works on bytes, not
            // on the path.
            var fileBytes = await File.ReadAllBytesAsync(filePath, ct);
            var images = await _imageExtractor.ExtractAsync(fileBytes, fileName, ct);
            // No images means an empty list and no progress messages.
            if (images.Count == 0) return maps;

            _logger.LogInformation("Found {Count} diagram image(s) in {FileName}", images.Count, fileName);

            var index = 0;
            foreach (var image in images)
            {
                ct.ThrowIfCancellationRequested();
                index++;
                // The percentage stays fixed within the file's 15–40 band slot; only the message
                // advances with the image index.
                await NotifyProgress(jobId, "Анализ содержимого",
                    $"Распознаём диаграмму {index}/{images.Count} в {fileName}...",
                    CalculateProgress(processedFiles, totalFiles, 15, 40),
                    fileName, processedFiles + 1, totalFiles, ct);

                var map = await _diagramVisionExtractor.ExtractAsync(image, fileName, 0, ct);
                // An image the vision extractor could not turn into a map is skipped.
                if (map is null) continue;

                maps.Add(map);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged as a warning only; text processing of the same file continues.
            _logger.LogWarning(ex, "Failed to extract diagrams from images in {FileName}", fileName);
        }

        return maps;
    }

    /// <summary>
    /// Fragmentation is always requested with language "ru", independent of options.Language.
    /// </summary>
    private async Task<List<DocFragment>> CreateDocumentFragmentsAsync(
        string content, Guid fileId, string fileName, CancellationToken ct)
    {
        _logger.LogInformation("Creating document fragments for file {FileName} (ID: {FileId})", fileName, fileId);

        // Use document fragmentation service to create proper fragments
        var fragments = await _fragmentationService.FragmentDocumentAsync(fileId, content, "ru", ct);

        _logger.LogInformation("Created {FragmentCount} fragments for file {FileName}", fragments.Count, fileName);
        return fragments;
    }

    /// <summary>
    /// Lays out every map that has no implementation map yet. Maps needing no verified layout are
    /// validated and normalized first; BPMN maps are checked again after layout. A failing map is
    /// removed from the caller's list, while a failure on a map with RequireVerifiedLayout
    /// propagates and fails the job.
    /// </summary>
    private async Task OptimizeResultsAsync(
        List<ProcessMapDto> maps,
        List<DocFragment> fragments,
        ProcessingOptionsDto options,
        CancellationToken ct)
    {
        // Snapshot list, so removing failed maps from maps inside the loop is allowed.
        var mapsToLayout = maps.Where(map => map.ImplementationMap == null).ToList();
        if (mapsToLayout.Count == 0) return;

        // Lowercased to match the lowercased notation names used as dictionary keys below.
        var notation = options.PreferredNotation.ToLower() ?? "bpmn";

        var notations = await _psDatabaseContext.Notations
            .Include(x => x.NotationElements).ThenInclude(ne => ne.Styles)
            .Include(x => x.NotationConnectors).ThenInclude(nc => nc.Style)
            .ToListAsync(ct);

        // Notation names must be unique after lowercasing, and element names unique within a
        // notation; otherwise ToDictionary throws ArgumentException before any map is laid out.
        var notationIdByName = notations.ToDictionary(
            ntn => ntn.Name.ToLower(),
            ntn => ntn.NotationElements.ToDictionary(y => y.Name, y => (y.Id, y.Styles)));
        var notationConnectorsByName = notations.ToDictionary(
            ntn => ntn.Name.ToLower(),
            ntn => ntn.NotationConnectors.ToList());
        var failures = new List<Exception>();

        foreach (var map in mapsToLayout)
        {
            try
            {
                // Task ids are captured before normalization and layout, so the post-layout check
                // can require that each original task is still connected.
                var requiredTaskIds = map.Steps
                    .Where(step => BpmnFlowTopologyAnalyzer.IsTaskType(step.Type))
                    .Select(step => step.Id)
                    .ToArray();

                // Maps flagged RequireVerifiedLayout skip validation and normalization and go
                // straight to layout.
                if (!map.RequireVerifiedLayout)
                {
                    if (notation == "bpmn")
                        ValidateProcessFlow(map);

                    _bpmnNormalizer.Normalize(map, notation);
                }

                // A strategy is created per map from the notation name.
                var layoutStrategy = _layoutStrategyFactory.Create(notation);

                // Connectors may be null for an unknown notation, but the element-dictionary
                // indexer then throws KeyNotFoundException, which counts as this map's failure.
                var connectors = notationConnectorsByName.GetValueOrDefault(notation);
                var layoutedMap = await layoutStrategy.ApplyLayoutAsync(
                    map, notationIdByName[notation], connectors, null, ct);

                // The exported flow must contain every original task and have terminal events;
                // otherwise the map is treated as incomplete.
                if (notation == "bpmn" && !map.RequireVerifiedLayout)
                {
                    var exportedFlow = BpmnFlowTopologyAnalyzer.Analyze(
                        layoutedMap, requiredTaskIds, requireTerminals: true);
                    if (!exportedFlow.IsValid)
                        throw new InvalidOperationException(
                            $"Invalid exported process flow '{map.Name}': {exportedFlow.Describe()}");
                }

                // Setting the implementation map also excludes this map from any later
                // OptimizeResultsAsync pass.
                map.ImplementationMap = layoutedMap;

                // Update original step positions based on layouted map
                UpdateStepPositions(map, layoutedMap);

                _logger.LogDebug("{Notation} auto-layout applied to process: {ProcessName}", notation, map.Name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !map.RequireVerifiedLayout)
            {
                // Removes from the caller's list, so a failed map disappears from the final result
                // and from the cache.
                maps.Remove(map);
                failures.Add(ex);
                _logger.LogWarning(ex, "Failed to build complete process map: {ProcessName}", map.Name);
            }
        }

        // Throws only when every map was removed and at least one failure occurred; e.g. two maps,
        // both failing, leaves maps empty with two failures, so the job fails with both in the
        // AggregateException.
        if (maps.Count == 0 && failures.Count > 0)
            throw new InvalidOperationException(
                "No complete process maps could be built.",
                new AggregateException(failures));
    }

    /// <summary>
    /// Shared pre-layout check; an invalid topology becomes an InvalidOperationException that
    /// carries the analyzer's description.
    /// </summary>
    private static void ValidateProcessFlow(ProcessMapDto map)
    {
        var flow = BpmnFlowTopologyAnalyzer.Analyze(map);
        if (!flow.IsValid)
            throw new InvalidOperationException(
                $"Invalid extracted process flow '{map.Name}': {flow.Describe()}");
    }

    /// <summary>
    /// Copies layout coordinates back onto the source steps by id. Steps whose id is not a Guid or
    /// has no node keep their old position, and duplicate node ids make ToDictionary throw.
    /// </summary>
    private void UpdateStepPositions(ProcessMapDto originalMap, MapDto layoutedMap)
    {
        // Create position lookup from layouted map (keyed by Guid)
        var positionLookup = layoutedMap.Nodes.ToDictionary(n => n.Id, n => n);

        // Update original steps with new positions
        foreach (var step in originalMap.Steps)
        {
            if (Guid.TryParse(step.Id, out var stepId) && positionLookup.TryGetValue(stepId, out var mapNode))
            {
                step.Position = new ProcessStepPositionDto
                {
                    X = mapNode.Position.X,
                    Y = mapNode.Position.Y,
                    Width = mapNode.Width,
                    Height = mapNode.Height
                };
            }
        }
    }

    /// <summary>
    /// Persists fragments and caches each map for 24 hours. Failures are logged and rethrown, so
    /// the outer handler marks the job failed.
    /// </summary>
    private async Task SaveResultsAsync(string jobId, List<ProcessMapDto> maps, List<DocFragment> fragments,
        CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Saving processing results for job {JobId}: {MapCount} process maps, {FragmentCount} fragments",
                jobId, maps.Count, fragments.Count);

            // Save document fragments first (они нужны для формирования prompt при редактировании)
            if (fragments.Count > 0)
            {
                await _fragmentationService.SaveFragmentsAsync(fragments, ct);
                _logger.LogInformation("Successfully saved {FragmentCount} document fragments for job {JobId}",
                    fragments.Count, jobId);
            }

            // Save process maps to cache для редактирования с сохранением истории версий
            if (maps.Count > 0)
            {
                foreach (var map in maps)
                {
                    // Keyed only by map id, so two maps sharing an id overwrite each other; text
                    // maps take their id from the boundary.
                    var cacheKey = $"ai_wizard:process_map:{map.Id}";
                    await _cacheService.SetAsync(cacheKey, map, TimeSpan.FromHours(24), ct);
                }

                _logger.LogInformation("Successfully saved {MapCount} process maps to cache", maps.Count);
            }

            _logger.LogInformation("Successfully saved all results for job {JobId}", jobId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to save results for job {JobId}", jobId);
            throw;
        }
    }

    /// <summary>
    /// Turns fragments into process maps. Boundaries are detected, filtered by confidence and
    /// capped by count; each boundary then goes through the hybrid pipeline or the staged AI
    /// extraction. It fills the funnel counters and throws only if every attempted process failed.
    /// </summary>
    private async Task<List<ProcessMapDto>> ExtractProcessMapsFromFragmentsAsync(
        string jobId, List<DocFragment> fragments, ProcessingOptionsDto options, ExtractionFunnel funnel, CancellationToken ct)
    {
        _logger.LogInformation("Starting process extraction from {FragmentCount} fragments", fragments.Count);

        var processMaps = new List<ProcessMapDto>();

        // The five signal weights sum to 1.0. Low threshold examples: MinConfidence 0.2 gives 0.08
        // + 0.15 = 0.23; 0.5 gives 0.35, clamped to 0.3; 0 gives 0.15.
        var boundaryConfig = new BoundaryExtractionConfig
        {
            AlphaSemantic = 0.45f,
            BetaKeywords = 0.2f,
            GammaStructural = 0.2f,
            DeltaSequential = 0.1f,
            EpsilonReferences = 0.05f,
            KnnNeighbors = 30,
            HighConfidenceThreshold = 0.8f,
            // Относительный порог слабых границ: пользовательская минимальная
            // уверенность, но не выше 0.3 — иначе сегменты-рамки получают границу
            // сразу после короткого заголовка и заголовок уходит в разрез.
            LowConfidenceThreshold = Math.Clamp(options.MinConfidence * 0.4f + 0.15f, 0.15f, 0.3f),
            MinClusterSize = 3,
            MaxClusterSize = 100,
        };

        await NotifyProgress(jobId, "Построение карт процессов", "Определяем границы процессов...", 55, ct: ct);

        var boundaries = await _boundaryExtractionService.ExtractProcessBoundariesAsync(fragments, boundaryConfig, ct);

        _logger.LogInformation("Found {BoundaryCount} process boundaries", boundaries.Count);
        // Recorded before filtering, so an empty result can tell "no boundaries found" apart from
        // "none passed the threshold".
        funnel.BoundaryCount = boundaries.Count;

        // Ограничение по свойствам ИИ: порог уверенности и максимальное число процессов.
        var filteredBoundaries = boundaries
            .Where(b => b.Confidence >= options.MinConfidence)
            .OrderByDescending(b => b.Confidence)
            .Take(options.MaxProcesses)
            .ToList();

        // Counts boundaries after both the confidence filter and the MaxProcesses cap. With
        // MinConfidence 0.6, MaxProcesses 2 and confidences 0.9, 0.7, 0.65, 0.5, the kept ones are
        // 0.9 and 0.7.
        funnel.AfterConfidenceCount = filteredBoundaries.Count;
        _logger.LogInformation(
            "After confidence filter ({Threshold:P0}): {Filtered}/{Total} boundaries passed",
            options.MinConfidence, filteredBoundaries.Count, boundaries.Count);

        // Persist найденных границ
        await _cacheService.SetAsync(
            $"ai_wizard:job:{jobId}:boundaries",
            filteredBoundaries,
            TimeSpan.FromHours(24),
            ct);

        // Decides whether business-object extraction runs and how many stages each process's
        // progress is divided into.
        var isBpmn = string.Equals(options.PreferredNotation, "bpmn", StringComparison.OrdinalIgnoreCase);
        // Этапы извлечения шагов, событий, гейтов, ролей, объектов — плюс объекты бизнес-анализа.
        // В документном режиме BPMN не извлекает и не учитывает объекты бизнес-анализа.
        var extractionStageCount = isBpmn ? 5 : 6;

        var processCounter = 0;
        // Failures are collected instead of thrown, so one bad boundary does not stop the others.
        var processFailures = new List<(string Name, Exception Error)>();

        foreach (var boundary in filteredBoundaries)
        {
            // Checked once per boundary; the extraction calls also receive the token.
            ct.ThrowIfCancellationRequested();

            // Local function: step progress within the current process (one action per notification)
            async Task ProcessStageAsync(string actionTemplate, int stageIndex)
            {
                // Progress within the 55–85% band reads processCounter at call time, after the
                // increment, and uses integer division. With 2 boundaries, 6 stages, process 2,
                // stage 3: 55 + (6 + 3) × 30 / 12 = 55 + 22 = 77.
                await NotifyProgress(jobId, "Построение карт процессов",
                    _localizer[actionTemplate, boundary.SubprocessName, processCounter, filteredBoundaries.Count],
                    55 + ((processCounter - 1) * extractionStageCount + stageIndex) * 30 / (filteredBoundaries.Count * extractionStageCount),
                    ct: ct);
            }

            // Incremented before use, so counters are 1-based in messages and the first process
            // starts at exactly 55%.
            processCounter++;
            // Process start value: with 3 boundaries, process 2 reports 55 + 1 × 30 / 3 = 65.
            await NotifyProgress(jobId, "Построение карт процессов",
                $"Извлекаем процесс '{boundary.SubprocessName}' ({processCounter}/{filteredBoundaries.Count})...",
                55 + (processCounter - 1) * 30 / filteredBoundaries.Count, ct: ct);

            try
            {
                // Filter fragments for current process boundary
                var boundaryFragments = fragments
                    .Where(fragment => boundary.InScopeFragmentIds.Contains(fragment.Id))
                    .ToList();

                // The structure test sees only this boundary's fragments, while the hybrid
                // extraction below receives the boundary together with all fragments.
                var isStructured = _hybridPipeline.IsStructuredDocument(boundaryFragments);

                if (isStructured)
                {
                    // Hybrid path for structured documents
                    _logger.LogInformation(
                        "Используем гибридный пайплайн для процесса '{Name}'",
                        boundary.SubprocessName);

                    // The hybrid path is synchronous and has no stage notifications; the notation
                    // is stamped onto the result afterwards.
                    var hybridResult = _hybridPipeline.ExtractProcess(boundary, fragments, options.PreferredNotation);
                    hybridResult.Notation = options.PreferredNotation;
                    if (isBpmn)
                        ValidateProcessFlow(hybridResult);
                    processMaps.Add(hybridResult);
                }
                else
                {
                // AI path: extract all elements
                await ProcessStageAsync("Извлекаем шаги процесса '{0}' ({1}/{2})...", 0);

                // 1. Extract steps from process boundary
                var steps = await _stepExtractionService.ExtractStepsAsync(
                    boundary, fragments, ct, options.EnableDetailedDescriptions);

                // A boundary without steps produces no map and is not counted as a failure, so if
                // every boundary ends here the method returns an empty list without throwing.
                if (steps.Count == 0)
                {
                    _logger.LogWarning("No steps found for process: {Name}", boundary.SubprocessName);
                    continue;
                }

                // 2. Extract events (start, intermediate, end)
                await ProcessStageAsync("Извлекаем события процесса '{0}' ({1}/{2})...", 1);
                var eventResult = await _elementsExtractionService.ExtractEventsAsync(
                    boundary, steps, fragments, ct);

                // 3. Extract gateways (decision points)
                await ProcessStageAsync("Извлекаем ветвления процесса '{0}' ({1}/{2})...", 2);
                var gatewayResult = await _elementsExtractionService.ExtractGatewaysAsync(
                    boundary, steps, fragments, ct);

                // 4. Extract roles
                await ProcessStageAsync("Извлекаем роли процесса '{0}' ({1}/{2})...", 3);
                // Role extraction takes the event result, so events must be extracted first.
                var rolesResult = await _elementsExtractionService.ExtractRolesAsync(
                    boundary, steps, fragments, eventResult, ct);

                // 4.5. Extract data objects (input/output data around steps)
                await ProcessStageAsync("Извлекаем объекты данных процесса '{0}' ({1}/{2})...", 4);
                var dataResult = await _elementsExtractionService.ExtractDataObjectsAsync(
                    boundary, steps, fragments, ct);

                // В режиме BPMN объекты бизнес-анализа не извлекаются и не учитываются (документный режим)
                BusinessObjectExtractionResult businessResult = new();
                // Business objects are extracted only for non-BPMN notation; otherwise the empty
                // default result is kept, so the metadata counts below read zero.
                if (!isBpmn)
                {
                    // 4.8. Extract business objects (ONM: продукт, риск, сущность данных, кластер)
                    await ProcessStageAsync("Извлекаем бизнес-объекты процесса '{0}' ({1}/{2})...", 5);
                    // This is the sixth stage, matching extractionStageCount of 6 for non-BPMN
                    // notation.
                    businessResult = await _elementsExtractionService.ExtractBusinessObjectsAsync(
                        boundary, steps, fragments, ct);
                }

                // 5. Assign pool groupIds to steps, gateways and events
                AssignPoolGroupIds(steps, gatewayResult.GatewayNodes, rolesResult.StepToPoolMapping);
                // The same helper is reused: start events are matched by their own id in the
                // mapping, while intermediate events are matched through their from_step_id
                // property like gateways.
                AssignPoolGroupIds(eventResult.StartEventNodes, eventResult.IntermediateEventNodes, rolesResult.StepToPoolMapping);
                // End events are matched only by their own id; the empty list means there is
                // nothing to match by from_step_id.
                AssignPoolGroupIds(eventResult.EndEventNodes, new List<ProcessStepDto>(), rolesResult.StepToPoolMapping);

                // Fallback: assign pool to unassigned start/end events
                AssignEventPoolFallback(eventResult.StartEventNodes, steps, isStart: true);
                // Runs after the mapping passes, so only events still without a pool fall back to
                // the first or last pooled step.
                AssignEventPoolFallback(eventResult.EndEventNodes, steps, isStart: false);

                // Fallback: assign pool to any remaining unassigned elements
                AssignDefaultPoolFallback(steps, gatewayResult.GatewayNodes,
                    eventResult.IntermediateEventNodes, rolesResult);

                // Assign pool to data objects based on DataConnections (related step's pool)
                AssignDataObjectPoolIds(dataResult.DataObjectNodes, steps, rolesResult, dataResult.DataConnections);
                // Do the same for DataStorage nodes (legacy/DB)
                AssignDataObjectPoolIds(dataResult.DataStorageNodes, steps, rolesResult, dataResult.DataConnections);

                // Pools that ended up with no elements must not become empty
                // containers on the diagram. A pool is kept only if at least
                // one flow element belongs to it.
                var allPlacedElements = steps
                    .Concat(gatewayResult.GatewayNodes)
                    .Concat(eventResult.StartEventNodes)
                    .Concat(eventResult.IntermediateEventNodes)
                    .Concat(eventResult.EndEventNodes)
                    .Concat(dataResult.DataObjectNodes)
                    .Concat(dataResult.DataStorageNodes);
                // Collects every pool that owns at least one element; the fallbacks above must run
                // before this point or pools would look unused.
                var usedPoolIds = allPlacedElements
                    .Where(element => element.GroupId.HasValue)
                    .Select(element => element.GroupId!.Value)
                    .ToHashSet();
                // Pool ids must parse as Guids; a FormatException here fails this process and is
                // collected as its failure.
                rolesResult.PoolNodes.RemoveAll(pool => !usedPoolIds.Contains(Guid.Parse(pool.Id)));

                // 6. Combine all elements
                var allProcessSteps = new List<ProcessStepDto>();
                // Elements are concatenated in a fixed order: pools, start events, steps,
                // intermediate events, gateways, end events, data objects, data stores.
                allProcessSteps.AddRange(rolesResult.PoolNodes);
                allProcessSteps.AddRange(eventResult.StartEventNodes);
                allProcessSteps.AddRange(steps);
                allProcessSteps.AddRange(eventResult.IntermediateEventNodes);
                allProcessSteps.AddRange(gatewayResult.GatewayNodes);
                allProcessSteps.AddRange(eventResult.EndEventNodes);
                allProcessSteps.AddRange(dataResult.DataObjectNodes);
                allProcessSteps.AddRange(dataResult.DataStorageNodes);
                // 8. Business analysis objects (ONM) — в документном режиме BPMN не входят
                if (!isBpmn)
                {
                    allProcessSteps.AddRange(businessResult.ProductNodes);
                    allProcessSteps.AddRange(businessResult.RiskNodes);
                    allProcessSteps.AddRange(businessResult.EntityNodes);
                    allProcessSteps.AddRange(businessResult.ClusterNodes);
                }

                // The map reuses the boundary id, so the later per-map cache key and the boundary
                // cache entry share the same id.
                var processMap = new ProcessMapDto
                {
                    Id = boundary.Id,
                    Name = boundary.SubprocessName,
                    Description = boundary.Goal,
                    Notation = options.PreferredNotation,
                    Steps = allProcessSteps,
                    Connections = ProcessFlowConnectionBuilder.Build(
                        steps, eventResult, gatewayResult, dataResult, rolesResult,
                        businessResult, isBpmn, _logger),
                    Confidence = boundary.Confidence,
                    Language = options.Language,
                    Metadata = JsonConvert.SerializeObject(new
                    {
                        boundary = new
                        {
                            startSignals = boundary.StartSignals,
                            endSignals = boundary.EndSignals,
                            evidenceCount = boundary.Evidence.Count
                        },
                        events = new
                        {
                            startEvents = eventResult.Events.StartEvents.Count,
                            intermediateEvents = eventResult.Events.IntermediateEvents.Count,
                            endEvents = eventResult.Events.EndEvents.Count
                        },
                        roles = rolesResult.Roles.Select(r => new
                        {
                            name = r.RoleName,
                            type = r.RoleType,
                            responsibilitiesCount = r.Responsibilities.Count
                        }).ToList(),
                        pools = rolesResult.PoolNodes.Select(p => new
                        {
                            id = p.Id,
                            name = p.Name
                        }).ToList(),
                        businessObjects = new
                        {
                            products = businessResult.ProductNodes.Count,
                            risks = businessResult.RiskNodes.Count,
                            entities = businessResult.EntityNodes.Count,
                            clusters = businessResult.ClusterNodes.Count,
                            totalConnections = businessResult.BusinessObjectConnections.Count
                        }
                    })
                };

                // Invalid BPMN topology throws here, before caching, so no cache entry is written
                // for a map that is rejected.
                if (isBpmn)
                    ValidateProcessFlow(processMap);

                // Cache process data for later editing
                var cacheKey = $"ai_wizard:job:{jobId}:process:{boundary.Id}";
                // The raw extraction results, without data objects and business objects, are
                // cached per job and boundary for 24 hours.
                await _cacheService.SetAsync(cacheKey, new
                {
                    boundary,
                    steps,
                    eventResult,
                    rolesResult,
                    gatewayResult
                }, TimeSpan.FromHours(24), ct);

                processMaps.Add(processMap);

                _logger.LogInformation(
                    "Extracted process '{Name}': {StepCount} steps, {EventCount} events, {RoleCount} roles",
                    boundary.SubprocessName, steps.Count,
                    eventResult.Events.StartEvents.Count + eventResult.Events.IntermediateEvents.Count + eventResult.Events.EndEvents.Count,
                    rolesResult.Roles.Count);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Wrapped failures keep the process name for the warning logged after the loop.
                processFailures.Add((boundary.SubprocessName, ex));
            }
        }

        // Total failure throws with every cause bundled. A mix of successes and failures only logs
        // warnings, and all boundaries skipped for lack of steps returns an empty list.
        if (processMaps.Count == 0 && processFailures.Count > 0)
            throw new InvalidOperationException(
                "No process maps could be extracted.",
                new AggregateException(processFailures.Select(failure => failure.Error)));

        // Logged only after the all-failed check, so on total failure the errors travel in the
        // exception instead of separate warnings.
        foreach (var failure in processFailures)
        {
            _logger.LogWarning(failure.Error, "Failed to extract process '{Name}'", failure.Name);
        }

        // Marks the end of the extraction band at 85%.
        await NotifyProgress(jobId, "Построение карт процессов", _localizer["Извлечение процессов завершено..."], 85, ct: ct);

        _logger.LogInformation("Successfully extracted {MapCount} process maps from fragments", processMaps.Count);
        return processMaps;
    }

    /// <summary>
    /// Sets GroupId from the step-to-pool mapping: elements in the first list are matched by their
    /// own id, those in the second by their from_step_id property. A match overwrites any existing
    /// GroupId; no match leaves it unchanged.
    /// </summary>
    private void AssignPoolGroupIds(List<ProcessStepDto> steps, List<ProcessStepDto> gatewayNodes,
        Dictionary<string, Guid> stepToPoolMapping)
    {
        // Assign GroupId to steps
        foreach (var step in steps)
        {
            if (stepToPoolMapping.TryGetValue(step.Id, out var poolId))
            {
                step.GroupId = poolId;
            }
        }

        // Assign GroupId to gateways based on their from_step_id
        foreach (var gateway in gatewayNodes)
        {
            // Properties may be absent or lack the key; either way fromStepId is null and the
            // gateway is left for the fallbacks.
            var fromStepId = gateway.Properties?.GetValueOrDefault("from_step_id")?.ToString();
            if (!string.IsNullOrEmpty(fromStepId) && stepToPoolMapping.TryGetValue(fromStepId, out var poolId))
            {
                gateway.GroupId = poolId;
            }
        }
    }

    /// <summary>
    /// For start/end events that didn't get a pool assigned from ExtractPools (evidence-based matching),
    /// assign them to the pool of the first or last step respectively.
    /// </summary>
    private void AssignEventPoolFallback(
        List<ProcessStepDto> eventNodes,
        List<ProcessStepDto> steps,
        bool isStart)
    {
        // Nothing to copy from when no steps exist, or when none of them has a pool yet.
        if (steps.Count == 0) return;

        var stepsWithPool = steps.Where(s => s.GroupId.HasValue).ToList();
        if (stepsWithPool.Count == 0) return;

        foreach (var evt in eventNodes)
        {
            if (evt.GroupId.HasValue) continue;

            // Uses list order among pooled steps: with steps A (no pool), B (pool P1), C (pool
            // P2), start events take P1 and end events take P2.
            var referenceStep = isStart ? stepsWithPool.First() : stepsWithPool.Last();
            evt.GroupId = referenceStep.GroupId;
            _logger.LogDebug("Fallback pool assignment: event '{EventName}' assigned to pool {PoolId} (from step '{StepName}')",
                evt.Name, evt.GroupId, referenceStep.Name);
        }
    }

    /// <summary>
    /// Assign the dominant pool from roles to any steps/gateways/events that don't have a pool yet.
    /// This covers cases where ExtractSteps or ExtractRoles didn't assign pools properly.
    /// </summary>
    private void AssignDefaultPoolFallback(
        List<ProcessStepDto> steps,
        List<ProcessStepDto> gatewayNodes,
        List<ProcessStepDto> intermediateEventNodes,
        RolesExtractionResult rolesResult)
    {
        // Without any pool nodes nothing is assigned and elements stay without a pool.
        if (rolesResult.PoolNodes.Count == 0) return;

        // Determine dominant pool: the pool that most steps are assigned to
        var dominantPoolId = rolesResult.StepToPoolMapping.Count > 0
            ? rolesResult.StepToPoolMapping
                .GroupBy(kvp => kvp.Value)
                .OrderByDescending(g => g.Count())
                .First().Key
            : Guid.Parse(rolesResult.PoolNodes.First().Id);

        // Assign dominant pool to steps without a pool
        foreach (var step in steps.Where(s => !s.GroupId.HasValue))
        {
            // The dominant pool is the one most steps map to, or the first pool node when the
            // mapping is empty; on a tie, the pool GroupBy meets first in the mapping's
            // enumeration wins.
            step.GroupId = dominantPoolId;
            _logger.LogDebug("Fallback: step '{StepName}' assigned to default pool {PoolId}", step.Name, dominantPoolId);
        }

        // Assign dominant pool to gateways without a pool (based on from_step_id)
        foreach (var gateway in gatewayNodes.Where(g => !g.GroupId.HasValue))
        {
            var fromStepId = gateway.Properties?.GetValueOrDefault("from_step_id")?.ToString();
            // Steps were filled in the loop above, so a found from-step always has a pool at this
            // point.
            var fromStep = !string.IsNullOrEmpty(fromStepId)
                ? steps.FirstOrDefault(s => s.Id == fromStepId)
                : null;
            // A gateway follows the pool of its source step and uses the dominant pool only when
            // that step cannot be found.
            gateway.GroupId = fromStep?.GroupId ?? dominantPoolId;
            _logger.LogDebug("Fallback: gateway '{GatewayName}' assigned to pool {PoolId}", gateway.Name, gateway.GroupId);
        }

        // Assign dominant pool to intermediate events without a pool
        foreach (var evt in intermediateEventNodes.Where(e => !e.GroupId.HasValue))
        {
            // Intermediate events get no source-step lookup and always take the dominant pool.
            evt.GroupId = dominantPoolId;
            _logger.LogDebug("Fallback: intermediate event '{EventName}' assigned to default pool {PoolId}", evt.Name, dominantPoolId);
        }
    }

    /// <summary>
    /// Привязывает объекты данных к пулу по их связям: каждый объект данных берёт пул
    /// того шага по Input/Output-связи, к которому прикреплён. Объекты без явной связи —
    /// к доминирующему пулу.
    /// </summary>
    private void AssignDataObjectPoolIds(
        List<ProcessStepDto> dataNodes,
        List<ProcessStepDto> steps,
        RolesExtractionResult rolesResult,
        List<ProcessConnectionDto> dataConnections)
    {
        // Skips work when there are no pools to assign or no data nodes to place.
        if (rolesResult.PoolNodes.Count == 0 || dataNodes.Count == 0) return;

        // Computed the same way as in AssignDefaultPoolFallback: most frequent pool in the step
        // mapping, else the first pool node.
        var dominantPoolId = rolesResult.StepToPoolMapping.Count > 0
            ? rolesResult.StepToPoolMapping
                .GroupBy(kvp => kvp.Value)
                .OrderByDescending(group => group.Count())
                .First().Key
            : Guid.Parse(rolesResult.PoolNodes.First().Id);

        // Only regular steps are indexed, so a data node connected solely to a gateway or an event
        // falls back to the dominant pool; duplicate step ids make ToDictionary throw.
        var stepsById = steps.ToDictionary(step => step.Id, step => step);

        foreach (var dataNode in dataNodes.Where(node => !node.GroupId.HasValue))
        {
            // Nodes that already have a pool are excluded by the loop filter, so only unassigned
            // nodes get a pool here.
            Guid? poolId = null;

            // 1. Через связи данных: пул шага, к которому объект прикреплён
            var connectedSteps = dataConnections
                .Where(conn => conn.FromStepId == dataNode.Id || conn.ToStepId == dataNode.Id);
            foreach (var connection in connectedSteps)
            {
                // Connections may point either way, so the step on the other end is taken
                // regardless of direction.
                var otherStepId = connection.FromStepId == dataNode.Id
                    ? connection.ToStepId
                    : connection.FromStepId;
                if (stepsById.TryGetValue(otherStepId, out var otherStep) && otherStep.GroupId.HasValue)
                {
                    poolId = otherStep.GroupId;
                    // The first connected step that has a pool wins; further connections are
                    // ignored.
                    break;
                }
            }

            dataNode.GroupId = poolId ?? dominantPoolId;
        }
    }

    /// <summary>
    /// Chooses an explanation by the first stage that ended at zero, in pipeline order. Example:
    /// chars 5000, fragments 12, boundaries 3, after confidence 0 gives the confidence-threshold
    /// message; if all counts are positive, steps are blamed.
    /// </summary>
    private static string BuildEmptyResultReason(
        int totalChars,
        int fragmentCount,
        int boundaryCount,
        int afterConfidenceCount)
    {
        // Text and fragments are checked first because every later counter depends on them.
        if (totalChars == 0 || fragmentCount == 0)
            return "Не удалось извлечь текст из документа. Убедитесь, что файл содержит распознаваемый текст, а не отсканированные изображения.";
        if (boundaryCount == 0)
            return "Не удалось выделить процессы в документе. Попробуйте структурировать текст (заголовки, списки, описание последовательности шагов) или загрузить более подробное описание.";
        if (afterConfidenceCount == 0)
            return "Найденные процессы не прошли порог уверенности. Снизьте минимальный порог уверенности в настройках обработки и попробуйте снова.";
        return "Не удалось извлечь шаги процессов из документа. Добавьте описание последовательности действий и попробуйте снова.";
    }

    /// <summary>Funnel counters surfaced to the result so empty output is explainable.</summary>
    private sealed class ExtractionFunnel
    {
        /// <summary>
        /// Set only by ExtractProcessMapsFromFragmentsAsync, so it stays zero in BPMN mode.
        /// </summary>
        public int BoundaryCount { get; set; }
        /// <summary>
        /// Counts boundaries surviving both the confidence filter and the MaxProcesses cap.
        /// </summary>
        public int AfterConfidenceCount { get; set; }
    }
}
