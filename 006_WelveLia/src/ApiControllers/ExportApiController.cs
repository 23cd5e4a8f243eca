/*
 * Serves export endpoints for process maps and configurations. Screenshot and PDF exports take two
 * steps. The POST runs the export through the export service, caches the file bytes, content type
 * and name in IMemoryCache for five minutes under a random token, and returns the token with
 * per-map counts. The anonymous download-screenshot GET then reads that entry and removes it, so
 * each token yields one download. The map export works the same way through the map export
 * service: a POST starts the job, and download-pmm resolves the token inside that service. The
 * other endpoints report browser availability, return a configuration archive or run a node-map
 * image export.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.ChromiumCore;
using WelveLia.ChromiumCore.Models;
using WelveLia.Common.Extensions;
using WelveLia.Extensions;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Map;
using WelveLia.ViewModels.Map.Export;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.ApiControllers;

[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/export/[action]")]
[Tags("Export API")]
[ApiController]
public class ExportApiController : ControllerBase
{
    private IPSModelService _ipsModelService;
    private IExportProcessService _exportProcessService;
    private IPageScreenshotService _pageScreenshotService;
    private IMapExportService _mapExportService;
    private readonly IMemoryCache _memoryCache;

    public ExportApiController(
        IPSModelService ipsModelService,
        IExportProcessService exportProcessService,
        IStringLocalizer<SharedResource> localizer,
        IAccessEvaluationService accessEvaluationService,
        IPageScreenshotService pageScreenshotService,
        IMapExportService mapExportService,
        IMemoryCache memoryCache)
    {
        _ipsModelService = ipsModelService;
        _exportProcessService = exportProcessService;
        _pageScreenshotService = pageScreenshotService;
        _mapExportService = mapExportService;
        _memoryCache = memoryCache;
    }

    [HttpGet, ActionName("check-chromium-exists")]
    public IActionResult CheckChromiumExists()
    {
        // The body of the 200 response is the boolean the screenshot service returns.
        return Ok(_pageScreenshotService.IsBrowserAvailable());
    }

    [HttpPost, ActionName("process-map-screenshot")]
    public async Task<IActionResult> ProcessMapScreenshot([FromBody] ProcessMapScreenshotRequest body, CancellationToken cancellationToken)
    {
        // The caller's bearer token and user are both passed on to the export service.
        var authToken = Request.GetBearerToken();
        var result = await _exportProcessService.TakeProcessMapScreenshotAsync(
            body, authToken, new UserDto(User), cancellationToken);

        // The "N" format gives 32 hex digits without hyphens, and this token is the only key to
        // the cached file.
        var downloadToken = Guid.NewGuid().ToString("N");
        // The cached value is a tuple of bytes, content type and file name, and it expires five
        // minutes after it is set.
        _memoryCache.Set($"screenshot:{downloadToken}", (result.FileBytes, result.ContentType, result.FileName),
            TimeSpan.FromMinutes(5));
        return Ok(new
        {
            downloadToken,
            successCount = result.SuccessCount,
            deniedCount = result.DeniedCount,
            emptyMaps = result.EmptyMaps,
            failedMaps = result.FailedMaps,
        });
    }

    [HttpPost, ActionName("process-map-pdf")]
    public async Task<IActionResult> ProcessMapPdf([FromBody] ProcessMapPdfRequest body, CancellationToken cancellationToken)
    {
        var authToken = Request.GetBearerToken();
        var result = await _exportProcessService.ExportProcessMapToPdfAsync(
            body, authToken, new UserDto(User), cancellationToken);

        var downloadToken = Guid.NewGuid().ToString("N");
        // The same "screenshot:" prefix lets download-screenshot serve PDFs too, and the content
        // type here is fixed to application/pdf.
        _memoryCache.Set($"screenshot:{downloadToken}", (result.FileBytes, "application/pdf", result.FileName),
            TimeSpan.FromMinutes(5));
        return Ok(new
        {
            downloadToken,
            successCount = result.SuccessCount,
            deniedCount = result.DeniedCount,
            emptyMaps = result.EmptyMaps,
            failedMaps = result.FailedMaps,
        });
    }

    [HttpGet, AllowAnonymous, ActionName("download-screenshot")]
    public IActionResult DownloadScreenshot([FromQuery] string token)
    {
        var cacheKey = $"screenshot:{token}";
        // An unknown, expired or already downloaded token all give 404.
        if (!_memoryCache.TryGetValue<(byte[] bytes, string contentType, string fileName)>(cacheKey, out var cached))
            return NotFound();

        // The entry is removed before the file is returned, so a second request with the same
        // token gets 404.
        _memoryCache.Remove(cacheKey);
        return File(cached.bytes, cached.contentType, cached.fileName);
    }

    [HttpPost, ActionName("map")]
    [ResourceAccess(AccessRuleResourceType.BusinessProcess, AccessRole.Reader)]
    [ProducesResponseType(typeof(MapExportJobResponse), StatusCodes.Status202Accepted)]
    [ProducesResponseType(typeof(WelveLia.SerializationTypes.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ExportToPmm(
        [FromBody] MapExportRequest request,
        CancellationToken cancellationToken)
    {
        // The service call is not awaited, and its response goes back as a 202.
        var response = _mapExportService.PrepareDataAndStartExport(request, User, cancellationToken);
        return Accepted(response);
    }
    
    [HttpGet, AllowAnonymous, ActionName("download-pmm")]
    public IActionResult DownloadMap([FromQuery] string token)
    {
        // The token is resolved by the map export service and not by this controller's cache.
        var file = _mapExportService.DownloadMap(token);
        return File(file.Bytes, file.ContentType, file.FileName);
    }

    [HttpPost, ActionName("configuration")]
    public async Task<IActionResult> ExportToPmc(ConfigurationExportViewModel request, CancellationToken cancellationToken)
    {
        var pmmZipFile = await _ipsModelService.ExportConfiguration(request, User, cancellationToken);
        // The archive is returned with content type application/pmm and no download file name.
        return File(pmmZipFile, "application/pmm");
    }

    [HttpPost, ActionName("nodes-map"), ProducesResponseType(StatusCodes.Status200OK), ProducesResponseType(typeof(WelveLia.SerializationTypes.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> MapExport(ExportProcessRequest request)
    {
        // The response is true once the image export has completed.
        await _exportProcessService.ExportAsImage(request);
        return Ok(true);
    }
}
