/*
 * Exports process maps as images or as a PDF. Each selected map is rendered through a
 * page-screenshot service, and the results are packaged together. Both export methods follow the
 * same path: they load the caller's subtree, pick the maps with SelectMapsForExport, load each
 * map's non-deleted branches to build version labels, then screenshot the maps one by one while
 * pushing progress to a SignalR hub group. A single-map image export returns the raw image, a
 * hierarchy export zips one image per map, and the PDF export passes all non-empty JPEGs to the
 * PDF builder. Render errors and empty renders for individual maps become warnings and do not
 * abort the export. Each export method writes a security audit record of success, or of failure
 * before rethrowing an error raised inside its try block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.ChromiumCore;
using WelveLia.ChromiumCore.Configuration;
using WelveLia.ChromiumCore.Models;
using WelveLia.Application.Exceptions;
using WelveLia.Common;
using WelveLia.Models.Audit;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;
using WelveLia.ViewModels.Map.Export;

namespace WelveLia.Services;

/// <inheritdoc cref="WelveLia.Services.Interfaces.IExportProcessService" />
public class ExportProcessService : IExportProcessService, IScopedService
{
    /// <summary>
    /// LevelChoose value that limits a hierarchy export to nodes whose Level is at most
    /// SpecificLevel. Any other value applies no level filter in SelectMapsForExport.
    /// </summary>
    private const int LevelChooseUpToSpecific = 2;

    private readonly PSDatabaseContext _dbContext;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IPageScreenshotService _pageScreenshotService;
    private readonly IPdfExportService _pdfExportService;
    private readonly TreeQueryService _treeQueryService;
    private readonly IHubContext<ActionHub> _hubContext;
    private readonly ILogger<ExportProcessService> _logger;
    /// <summary>
    /// Per-screenshot timeout, read once from ChromiumSettings and copied into every screenshot
    /// request this class builds.
    /// </summary>
    private readonly int _screenshotTimeoutMs;

    public ExportProcessService(
        PSDatabaseContext dbContext,
        IStringLocalizer<SharedResource> localizer,
        ISecurityAuditService securityAuditService,
        IPageScreenshotService pageScreenshotService,
        IPdfExportService pdfExportService,
        TreeQueryService treeQueryService,
        IHubContext<ActionHub> hubContext,
        IOptions<ChromiumSettings> chromiumSettings,
        ILogger<ExportProcessService> logger)
    {
        _dbContext = dbContext;
        _securityAuditService = securityAuditService;
        _pageScreenshotService = pageScreenshotService;
        _pdfExportService = pdfExportService;
        _treeQueryService = treeQueryService;
        _hubContext = hubContext;
        _logger = logger;
        _screenshotTimeoutMs = chromiumSettings.Value.ScreenshotTimeoutMs;
    }

    /// <summary>
    /// Returns either one map image or a zip of images for the map and its selected descendants.
    /// The first count in the result is how many images were produced. The second is the value
    /// GetSubtreeAsync stored in the StrongBox, and it is reported only on the zip path.
    /// </summary>
    public async Task<ProcessMapScreenshotResult> TakeProcessMapScreenshotAsync(
        ProcessMapScreenshotRequest request,
        string jwtToken,
        UserDto user,
        CancellationToken cancellationToken)
    {
        // StrongBox lets the async GetSubtreeAsync hand back an extra int, because async methods
        // cannot take out or ref parameters.
        var subtreeCounter = new StrongBox<int>();
        var subtree = await _treeQueryService.GetSubtreeAsync(
            user, TreeType.ProcessTree, request.MapId, cancellationToken, subtreeCounter);

        var ext = request.Format == ExportFormat.JPG ? "jpg" : "png";
        var localStorageOverrides = BuildLocalStorageOverrides(request);
        // Null when the requested map is not in the caller's subtree; file names then fall back to
        // generic ones.
        var currentMap = subtree.FirstOrDefault(m => m.Id == request.MapId);

        var maps = SelectMapsForExport(subtree, request.MapId,
            request.IncludeChildren, request.LevelChoose, request.SpecificLevel);
        var mapIds = maps
            .Select(m => m.Id)
            .ToList();
        // A single query loads every non-deleted branch of the selected maps, projected to the
        // fields needed for version labels, so the loop below makes no per-map database calls.
        var allBranches = await _dbContext.Branches
            .AsNoTracking()
            .Where(b => mapIds.Contains(b.MapId) && b.DeletedOn == null)
            .Select(b => new
            {
                b.MapId,
                BranchId = b.Id,
                b.CreatedAt,
                VersionNumber = b.PublishedVersion != null ? (int?)b.PublishedVersion.PublishedVersionNumber : null,
                IsPublished = b.PublishedVersion != null
            })
            .ToListAsync(cancellationToken);
        // For each map, draft branches come first, newest CreatedAt first, followed by published
        // branches in descending version number. FirstOrDefault therefore picks the newest draft
        // when one exists, otherwise the highest published version. For example, a draft plus
        // published versions 3 and 5 gives the order [draft, 5, 3].
        var versionsByMap = allBranches
            .GroupBy(b => b.MapId)
            .ToDictionary(
                g => g.Key,
                g => g.Where(b => !b.IsPublished)
                      .OrderByDescending(b => b.CreatedAt)
                      .Concat(
                          g.Where(b => b.IsPublished)
                           .OrderByDescending(b => b.VersionNumber))
                      .ToList());

        // A process number such as '1.2' produces the prefix '1.2. '; a null or empty number gives
        // no prefix.
        var titlePrefix = string.IsNullOrEmpty(currentMap?.ProcessNumber)
            ? ""
            : currentMap.ProcessNumber + ". ";

        string currentVersionLabel;
        if (versionsByMap.TryGetValue(currentMap?.Id ?? Guid.Empty, out var currentMapVersions))
        {
            // The caller's branch is used if it was loaded. Otherwise, including when BranchId is
            // null or the branch is deleted, the first entry of the ordering above is used.
            var v = currentMapVersions.FirstOrDefault(x => x.BranchId == request.BranchId)
                    ?? currentMapVersions.FirstOrDefault();
            // Only a published branch shows its version number; a draft branch gives the draft
            // label.
            currentVersionLabel = v is { IsPublished: true } ? $"Версия {v.VersionNumber}" : "Черновик";
        }
        else
        {
            // Reached when no branches were loaded for the key, including when currentMap is null
            // and the key is Guid.Empty.
            currentVersionLabel = "Черновик";
        }

        // From here on, success is audited before returning, and any exception writes a Failed
        // audit record and is rethrown unchanged.
        try
        {
            // Single-map path: one screenshot is returned as it is, with no zip and no progress
            // messages.
            if (!request.IncludeChildren)
            {
                // The copy keeps the caller's MapId, BranchId and Format and adds the token, the
                // localStorage overrides and the timeout.
                var singleRequest = request with
                {
                    JwtToken = jwtToken,
                    LocalStorageOverrides = localStorageOverrides,
                    TimeoutMs = _screenshotTimeoutMs
                };
                var imageBytes = await _pageScreenshotService.TakeScreenshotAsync(singleRequest, cancellationToken);
                var contentType = request.Format == ExportFormat.JPG ? "image/jpeg" : "image/png";
                var fileName = currentMap != null
                    ? $"{titlePrefix}{currentMap.Title} ({currentVersionLabel}).{ext}"
                    : (request.IncludeChildren ? $"process-maps.{ext}" : $"process-map.{ext}");

                await LogExportAuditAsync(AuditOperationResult.Success);

                // An empty image still returns successfully. It is reported as zero exported maps
                // rather than as an empty-map warning.
                return new ProcessMapScreenshotResult(imageBytes, contentType, fileName,
                    imageBytes.Length == 0 ? 0 : 1, 0,
                    Array.Empty<MapWarningEntry>(), Array.Empty<MapWarningEntry>());
            }

            var total = maps.Count;

            // Progress messages carry current/total counters and a 0–100 value; 5 marks the start,
            // before any screenshot.
            await SendExportProgressAsync(request.JobId, "fetching_maps", 0, 0, 5, cancellationToken);

            // Maps whose screenshot came back empty and maps whose screenshot threw are kept in
            // separate lists, so the caller can report them differently.
            var emptyMaps = new List<MapWarningEntry>();
            var failedMaps = new List<MapWarningEntry>();
            var assignedCount = 0;
            var zipStream = new MemoryStream();
            using (zipStream)
            {
                // leaveOpen keeps the MemoryStream usable after the archive's Dispose, which
                // writes the zip central directory. ToArray therefore has to run after this block
                // closes, or the bytes would be an incomplete zip.
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    for (var i = 0; i < total; i++)
                    {
                        // Checked before each map, so a cancelled export stops between
                        // screenshots. The cancellation exception reaches the outer catch and is
                        // audited as Failed.
                        cancellationToken.ThrowIfCancellationRequested();
                        var map = maps[i];
                        // Only the requested map is rendered at the caller's branch; sub-maps are
                        // sent with no branch. `with` makes a copy, so the caller's request is
                        // unchanged.
                        var mapRequest = request with { MapId = map.Id,
                            BranchId = map.Id == request.MapId ? request.BranchId : null,
                            JwtToken = jwtToken,
                            LocalStorageOverrides = localStorageOverrides,
                            TimeoutMs = _screenshotTimeoutMs };
                        // Screenshot progress runs from 10 to 95. For 4 maps, the first reports 10
                        // + (int)(85.0 * 1 / 4) = 31 and the last reports 95. Math.Max guards the
                        // division, although the loop does not run for zero maps.
                        var progress = 10 + (int)(85.0 * (i + 1) / Math.Max(total, 1));
                        await SendExportProgressAsync(request.JobId, "screenshot", i + 1, total, progress, cancellationToken);
                        try
                        {
                            var imageBytes = await _pageScreenshotService.TakeScreenshotAsync(mapRequest, cancellationToken);

                            // An empty render gets no zip entry and is not counted; the map is
                            // only listed as empty.
                            if (imageBytes.Length == 0)
                            {
                                emptyMaps.Add(new MapWarningEntry(map.ProcessNumber, map.Title));
                                continue;
                            }

                            var mapVersionLabel = "Черновик";
                            if (versionsByMap.TryGetValue(map.Id, out var mapVersions))
                            {
                                // Only the requested map looks up request.BranchId; every sub-map
                                // is labelled by the first entry of its ordering.
                                var v = map.Id == request.MapId
                                    ? mapVersions.FirstOrDefault(x => x.BranchId == request.BranchId)
                                      ?? mapVersions.FirstOrDefault()
                                    : mapVersions.FirstOrDefault();
                                mapVersionLabel = v is { IsPublished: true } ? $"Версия {v.VersionNumber}" : "Черновик";
                            }

                            var mapTitlePrefix = string.IsNullOrEmpty(map.ProcessNumber) ? "" : map.ProcessNumber + ". ";
                            // Names follow '<number>. <title> (<label>).<ext>'. Characters that
                            // are invalid in file names are replaced.
                            var entryName = SanitizeFileName($"{mapTitlePrefix}{map.Title} ({mapVersionLabel}).{ext}");
                            // Fastest favours speed over ratio. JPG and PNG data are already
                            // compressed, so stronger levels would gain little.
                            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
                            await using var stream = entry.Open();
                            await stream.WriteAsync(imageBytes, cancellationToken);
                            // Incremented only after the bytes are written, so the count matches
                            // the entries actually in the archive.
                            assignedCount++;
                        }
                        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                        {
                            // The exception filter lets errors raised after cancellation skip this
                            // handler and abort the whole export. Any other failure is logged with
                            // the map's id, number and title, and the loop moves on to the next
                            // map.
                            _logger.LogError(ex, "Не удалось выгрузить карту в изображение. MapId: {MapId}, Номер: {ProcessNumber}, Название: {Title}",
                                map.Id, map.ProcessNumber, map.Title);
                            failedMaps.Add(new MapWarningEntry(map.ProcessNumber, map.Title));
                        }
                    }
                }

                // The zip is named after the requested map and its version label; the generic name
                // is used only when that map is absent from the subtree.
                var zipFileName = currentMap != null
                    ? $"{titlePrefix}{currentMap.Title} ({currentVersionLabel}).zip"
                    : (request.IncludeChildren ? "process-maps.zip" : "process-map.zip");

                await LogExportAuditAsync(AuditOperationResult.Success);

                // The empty and failed lists are returned alongside the counts so the caller can
                // show which maps are missing from the zip.
                return new ProcessMapScreenshotResult(
                    zipStream.ToArray(),
                    "application/pmm",
                    zipFileName,
                    assignedCount,
                    subtreeCounter.Value,
                    emptyMaps,
                    failedMaps);
            }
        }
        catch (Exception)
        {
            // The audit call is awaited inside the catch, so an exception from the audit service
            // itself would replace the original one.
            await LogExportAuditAsync(AuditOperationResult.Failed);
            throw;
        }

        // A local function, so it can read ext, request and currentMap from the enclosing method.
        // Success goes to LogInfo and Failed goes to LogWarning. The message names the format and,
        // for hierarchy exports, the depth.
        async Task LogExportAuditAsync(AuditOperationResult statusResult)
        {
            var message = "Выгрузка в формате " + ext.ToUpper();
            if (request.IncludeChildren)
            {
                // LevelChoose 1 is worded as the full hierarchy; any other value quotes
                // SpecificLevel.
                message += request.LevelChoose == 1
                    ? " (с полной иерархией)"
                    : $" (с иерархией до {request.SpecificLevel} уровня)";
            }

            var auditArguments = new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Publish,
                ActionResult = statusResult,
                Resource = "Map",
                ResourceId = request.MapId.ToString(),
                Message = message,
                Payload = new { MapTitle = currentMap?.Title }
            };

            if (statusResult == AuditOperationResult.Success)
                await _securityAuditService.LogInfo(auditArguments, cancellationToken);
            else
                await _securityAuditService.LogWarning(auditArguments, cancellationToken);
        }
    }

    /// <summary>
    /// Renders each selected map as JPG and combines the non-empty images into one PDF through
    /// IPdfExportService. Unlike the image export, it reports progress even for a single map. It
    /// throws BusinessValidationException when no map produced an image.
    /// </summary>
    public async Task<ProcessMapPdfResult> ExportProcessMapToPdfAsync(
        ProcessMapPdfRequest request,
        string jwtToken,
        UserDto user,
        CancellationToken cancellationToken)
    {
        var subtreeCounter = new StrongBox<int>();
        var subtree = await _treeQueryService.GetSubtreeAsync(
            user, TreeType.ProcessTree, request.MapId, cancellationToken, subtreeCounter);
        // Used only for the PDF file name and the audit payload.
        var currentMap = subtree.FirstOrDefault(m => m.Id == request.MapId);

        try
        {
            var pageSettings = BuildPdfPageSettings(request);
            // Converts DPI to a browser scale factor relative to 96 DPI, kept between 1 and 3. For
            // example, 150 DPI gives 1.5625, 300 DPI gives 3.125 and is clamped to 3, and 72 DPI
            // is raised to 1.
            var deviceScaleFactor = Math.Clamp(request.Dpi / 96.0, 1.0, 3.0);
            // The same overrides instance is shared by every map request below.
            var overrides = BuildLocalStorageOverrides(request);

            await SendExportProgressAsync(request.JobId, "fetching_maps", 0, 0, 5, cancellationToken);

            var maps = SelectMapsForExport(subtree, request.MapId,
                request.IncludeChildren, request.LevelChoose, request.SpecificLevel);
            var total = maps.Count;

            var entries = new List<PdfMapEntry>(total);
            var emptyMaps = new List<MapWarningEntry>();
            var failedMaps = new List<MapWarningEntry>();

            var mapIds = maps.Select(m => m.Id).ToList();
            // Same branch load and ordering as in the image export: drafts newest first, then
            // published versions highest first.
            var allBranches = await _dbContext.Branches
                .AsNoTracking()
                .Where(b => mapIds.Contains(b.MapId) && b.DeletedOn == null)
                .Select(b => new
                {
                    b.MapId,
                    BranchId = b.Id,
                    b.CreatedAt,
                    VersionNumber = b.PublishedVersion != null ? (int?)b.PublishedVersion.PublishedVersionNumber : null,
                    IsPublished = b.PublishedVersion != null
                })
                .ToListAsync(cancellationToken);

            var versionsByMap = allBranches
                .GroupBy(b => b.MapId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Where(b => !b.IsPublished)
                          .OrderByDescending(b => b.CreatedAt)
                          .Concat(
                              g.Where(b => b.IsPublished)
                               .OrderByDescending(b => b.VersionNumber))
                          .ToList());

            // Entries are added in the sorted map order, and maps that fail or render empty are
            // skipped without leaving a gap.
            for (var i = 0; i < total; i++)
            {
                var map = maps[i];
                Guid? branchId;
                string mapVersionLabel;
                // The requested map is rendered at the caller's BranchId, which may be null. Its
                // label uses that branch if it was loaded, otherwise the first entry of the
                // ordering.
                if (map.Id == request.MapId)
                {
                    branchId = request.BranchId;
                    if (versionsByMap.TryGetValue(map.Id, out var versions))
                    {
                        var version = request.BranchId is { } reqBranchId
                            ? versions.FirstOrDefault(b => b.BranchId == reqBranchId) ?? versions.FirstOrDefault()
                            : versions.FirstOrDefault();
                        mapVersionLabel = version is { IsPublished: true } ? $"Версия {version.VersionNumber}" : "Черновик";
                    }
                    else
                    {
                        mapVersionLabel = "Черновик";
                    }
                }
                else if (versionsByMap.TryGetValue(map.Id, out var otherVersions))
                {
                    // Each sub-map is rendered at the first branch of its ordering, so the branch
                    // it is rendered at is the same branch its label describes.
                    var mapVersion = otherVersions.FirstOrDefault();
                    branchId = mapVersion?.BranchId;
                    mapVersionLabel = mapVersion is { IsPublished: true } ? $"Версия {mapVersion.VersionNumber}" : "Черновик";
                }
                else
                {
                    // A map with no non-deleted branch is rendered with no branch and gets the
                    // draft label.
                    branchId = null;
                    mapVersionLabel = "Черновик";
                }

                // A new request rather than a copy: the format is fixed to JPG, and the scale
                // factor comes from the PDF request's DPI.
                var mapRequest = new ProcessMapScreenshotRequest
                {
                    MapId = map.Id,
                    BranchId = branchId,
                    JwtToken = jwtToken,
                    Format = ExportFormat.JPG,
                    DeviceScaleFactor = deviceScaleFactor,
                    LocalStorageOverrides = overrides,
                    TimeoutMs = _screenshotTimeoutMs
                };
                // Screenshot progress runs from 10 to 90, leaving 95 for the building stage. For 3
                // maps the values are 36, 63 and 90.
                var progress = 10 + (int)(80.0 * (i + 1) / Math.Max(total, 1));
                await SendExportProgressAsync(request.JobId, "screenshot", i + 1, total, progress, cancellationToken);
                try
                {
                    var jpegBytes = await _pageScreenshotService.TakeScreenshotAsync(mapRequest, cancellationToken);

                    // Empty JPEG bytes get no PDF entry; the map is listed as empty.
                    if (jpegBytes.Length == 0)
                    {
                        emptyMaps.Add(new MapWarningEntry(map.ProcessNumber, map.Title));
                        continue;
                    }

                    entries.Add(new PdfMapEntry(map.Id, map.ProcessNumber, map.Title, mapVersionLabel, jpegBytes));
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Не удалось выгрузить карту в PDF. MapId: {MapId}, Номер: {ProcessNumber}, Название: {Title}",
                        map.Id, map.ProcessNumber, map.Title);
                    failedMaps.Add(new MapWarningEntry(map.ProcessNumber, map.Title));
                }
            }

            // Marks the switch from screenshots to building the PDF.
            await SendExportProgressAsync(request.JobId, "building_pdf", 0, 0, 95, cancellationToken);

            // True only when nothing rendered and at least one map threw. If every map was empty,
            // or no maps were selected, the second message is used instead.
            var hasFailures = entries.Count == 0 && failedMaps.Count > 0;
            if (entries.Count == 0)
            {
                if (hasFailures)
                {
                    _logger.LogError("Экспорт PDF провалился: ни одна из {Total} карт не была выгружена. Ошибок рендеринга: {Failed}, пустых карт: {Empty}",
                        total, failedMaps.Count, emptyMaps.Count);
                    // Both exceptions pass through the outer catch, so they are audited as Failed
                    // before they reach the caller.
                    throw new BusinessValidationException("Не удалось выгрузить ни одной карты: все карты завершились с ошибкой рендеринга");
                }

                throw new BusinessValidationException("Выгрузка без заполненных карт недоступна");
            }

            // A hierarchy export with only one rendered map is built without bookmarks, like a
            // single-map PDF.
            var withBookmarks = request.IncludeChildren && entries.Count > 1;
            var pdfBytes = _pdfExportService.Build(entries.AsReadOnly(), withBookmarks, pageSettings);

            // Unlike the image names, the PDF name is only the map title, with no process number
            // or version label.
            var pdfFileName = currentMap is not null
                ? $"{currentMap.Title}.pdf"
                : (request.IncludeChildren ? "process-maps.pdf" : "process-map.pdf");

            await LogExportAuditAsync(AuditOperationResult.Success);

            // The first count is the number of maps included in the PDF, not the number selected.
            return new ProcessMapPdfResult(pdfBytes, pdfFileName, entries.Count, subtreeCounter.Value, emptyMaps, failedMaps);
        }
        catch (Exception)
        {
            await LogExportAuditAsync(AuditOperationResult.Failed);
            throw;
        }

        // Same audit helper as in the image export, with the format fixed to PDF in the message.
        async Task LogExportAuditAsync(AuditOperationResult statusResult)
        {
            var message = "Выгрузка в формате PDF";
            if (request.IncludeChildren)
            {
                if (request.LevelChoose == 1)
                    message += " (с полной иерархией)";
                else
                    message += $" (с иерархией до {request.SpecificLevel} уровня)";
            }

            var auditArguments = new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Publish,
                ActionResult = statusResult,
                Resource = "Map",
                ResourceId = request.MapId.ToString(),
                Message = message,
                Payload = new { MapTitle = currentMap?.Title }
            };

            if (statusResult == AuditOperationResult.Success)
                await _securityAuditService.LogInfo(auditArguments, cancellationToken);
            else
                await _securityAuditService.LogWarning(auditArguments, cancellationToken);
        }
    }

    /// <summary>
    /// Pushes a progress event to the SignalR group for this export job, so only clients in that
    /// group receive it. With a null or empty jobId nothing is sent.
    /// </summary>
    private async Task SendExportProgressAsync(
        string jobId, string stage, int current, int total, int progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(jobId))
            return;
        var groupName = ActionHubConstants.GroupNames.MapExportJobById(jobId);
        // The anonymous object's property names become the message fields. The stages sent are
        // fetching_maps, screenshot and building_pdf.
        await _hubContext.Clients.Group(groupName).SendAsync(
            "onMapExportProgress",
            new { jobId, stage, current, total, progress },
            cancellationToken);
    }

    /// <summary>
    /// Collects the request's optional JSON settings into localStorage entries for the rendered
    /// page, under the keys flowSettings and props-on-canvas-config. It returns null, not an empty
    /// dictionary, when neither setting is present.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildLocalStorageOverrides(
        ProcessMapScreenshotRequest request)
    {
        Dictionary<string, string>? overrides = null;
        if (request.FlowSettings.HasValue)
        {
            overrides ??= new Dictionary<string, string>();
            // GetRawText passes the element's original JSON text as it was received.
            overrides["flowSettings"] = request.FlowSettings.Value.GetRawText();
        }

        if (request.PropsOnCanvasConfig.HasValue)
        {
            overrides ??= new Dictionary<string, string>();
            overrides["props-on-canvas-config"] = request.PropsOnCanvasConfig.Value.GetRawText();
        }

        return overrides;
    }

    /// <summary>
    /// Same keys and same null rule as the overload for screenshot requests, applied to the PDF
    /// request type.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildLocalStorageOverrides(
        ProcessMapPdfRequest request)
    {
        Dictionary<string, string>? overrides = null;
        if (request.FlowSettings.HasValue)
        {
            overrides ??= new Dictionary<string, string>();
            overrides["flowSettings"] = request.FlowSettings.Value.GetRawText();
        }

        if (request.PropsOnCanvasConfig.HasValue)
        {
            overrides ??= new Dictionary<string, string>();
            overrides["props-on-canvas-config"] = request.PropsOnCanvasConfig.Value.GetRawText();
        }

        return overrides;
    }

    /// <summary>
    /// Converts the requested page size to points. Unit 'pixels', compared case-insensitively, is
    /// converted at the request's Dpi; every other unit, including null, is treated as centimetres.
    /// The DPI is also passed on as ImageDpi.
    /// </summary>
    private static PdfExportPageSettings BuildPdfPageSettings(ProcessMapPdfRequest request)
    {
        var (widthPt, heightPt) = string.Equals(request.Unit, "pixels", StringComparison.OrdinalIgnoreCase)
            ? (PdfExportPageSettings.PxToPt(request.Width, request.Dpi),
               PdfExportPageSettings.PxToPt(request.Height, request.Dpi))
            : (PdfExportPageSettings.CmToPt(request.Width),
               PdfExportPageSettings.CmToPt(request.Height));

        return new PdfExportPageSettings
        {
            WidthPt = widthPt,
            HeightPt = heightPt,
            ImageDpi = request.Dpi
        };
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports for the current platform
    /// with '_', keeping the length. For example, 'A/B' becomes 'A_B'.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Picks and orders the nodes to export. Without children it returns the requested node alone,
    /// or an empty list if the subtree lacks it, and does no sorting. With children it keeps the
    /// requested node plus every node that is not a space, optionally filtered by level, then sorts
    /// the result by process number.
    /// </summary>
    internal static List<TreeQueryService.TreeNodeDto> SelectMapsForExport(
        IReadOnlyCollection<TreeQueryService.TreeNodeDto> subtree,
        Guid currentMapId,
        bool includeChildren,
        int levelChoose,
        int? specificLevel)
    {
        if (!includeChildren)
        {
            var current = subtree.FirstOrDefault(node => node.Id == currentMapId);
            return current is null ? new List<TreeQueryService.TreeNodeDto>() : new List<TreeQueryService.TreeNodeDto> { current };
        }

        // Карта — полноценный лист дерева: при выборе только карт в выгрузку уходят лишь сами карты.
        var maps = subtree.Where(node => node.Id == currentMapId || !node.IsSpace);

        // With SpecificLevel 3, nodes at Level 4 or deeper are dropped. The requested node is kept
        // whatever its level.
        if (levelChoose == LevelChooseUpToSpecific && specificLevel is { } maxLevel)
            maps = maps.Where(node => node.Id == currentMapId || node.Level <= maxLevel);

        return SortByProcessNumber(maps.ToList());
    }

    /// <summary>Сортирует карты по номеру процесса, сравнивая сегменты числом: строковое сравнение даёт порядок 1.1, 1.10, 1.2, 1.3.</summary>
    private static List<TreeQueryService.TreeNodeDto> SortByProcessNumber(List<TreeQueryService.TreeNodeDto> maps) =>
        maps.OrderBy(m => m.ProcessNumber, Comparer<string>.Create((a, b) =>
        {
            // A null process number becomes empty, has no segments, and so sorts before any
            // numbered map.
            var aParts = (a ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries);
            var bParts = (b ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries);
            var count = Math.Min(aParts.Length, bParts.Length);
            for (var i = 0; i < count; i++)
            {
                // A segment that is not an integer, or is too large for int, counts as 0. So '1.A'
                // and '1.0' compare equal and keep their input order, because OrderBy is stable.
                var aPart = int.TryParse(aParts[i], out var aNum) ? aNum : 0;
                var bPart = int.TryParse(bParts[i], out var bNum) ? bNum : 0;
                var cmp = aPart.CompareTo(bPart);
                if (cmp != 0) return cmp;
            }

            // When all shared segments match, the shorter number sorts first: '1' before '1.1',
            // and '1.1' before '1.1.1'.
            return aParts.Length.CompareTo(bParts.Length);
        })).ToList();

    /// <summary>
    /// Only writes an audit record for an image export of the given parent node. The map is read
    /// without tracking just to put its title in the payload, and a missing map gives an empty
    /// title. The message is the FileOptions file type, or 'image' when none is given.
    /// </summary>
    public async Task ExportAsImage(ExportProcessRequest model)
    {
        var process = await _dbContext.Maps.AsNoTracking().FirstOrDefaultAsync(m => m.Id == model.ParentNode.Id);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Publish,
            ActionResult = AuditOperationResult.Success,
            Resource = "MapProjection",
            ResourceId = model.ParentNode.Id.ToString(),
            Message = model.FileOptions?.FileType ?? "image",
            Payload = new { MapTitle = process?.Title ?? string.Empty }
        });
    }
}
