/*
 * Runs an upload wizard for Excel and CSV data sources. An uploaded file is saved to a temp
 * folder, and a handler chosen by DataSourceType lists its parameters and reads its rows. The
 * preview flow caches the parsed QueryData for one hour under the temp file name, and
 * change-file-request re-reads the file under that same name. The upload-file flow caches only a
 * SourceRequest config and returns the cache name the service assigns. Clients must call it before
 * change-upload-file-request, cache-selected-match-columns and get-paged-file-data, which all take
 * that name. delete-file-cache drops a cache entry by file name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using WelveLia.Application.Common.Caching;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.InputModels;
using WelveLia.InputModels.DownloadWizard;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.ViewModels.DownloadWizard;

namespace WelveLia.ApiControllers;

/// <summary>
/// Every action needs an authenticated user and passes the ProLicensedResource check. The route is
/// built from ActionName, e.g. api/v0/download-wizard/upload-file.
/// </summary>
[ApiController]
[Tags("Download Wizard API")]
[Route("api/v0/download-wizard/[action]")]
[Authorize]
[ProLicensedResource]
public class DownloadWizardController : ControllerBase
{
    /// <summary>
    /// Holds full parsed QueryData keyed by temp file name. UploadFileAndPreview and
    /// ChangeFileRequest write it, and DeleteFileCache removes from it.
    /// </summary>
    private readonly ICacheService _cache;
    private readonly DataSetsService _dataSetsService;
    private readonly IDownloadWizardService _downloadWizardService;
    private readonly FilesService _filesService;

    private readonly IFilesWithCacheService _filesWithCacheService;
    /// <summary>
    /// Supplies the localized error messages placed in BadRequest bodies.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;

    public DownloadWizardController(
        IDownloadWizardService downloadWizardService,
        FilesService filesService,
        DataSetsService dataSetsService,
        ICacheService cache,
        IStringLocalizer<SharedResource> localizer,
        IFilesWithCacheService filesWithCacheService,
                IStringLocalizer<SharedResource> sharedLocalizer)
    {
        _downloadWizardService = downloadWizardService;
        _filesService = filesService;
        _dataSetsService = dataSetsService;
        _cache = cache;
        _localizer = localizer;
        _filesWithCacheService = filesWithCacheService;
        _sharedLocalizer = sharedLocalizer;
    }

    [HttpPost]
    [ActionName("upload-file-and-preview")]
    [ProducesResponseType(typeof(UploadFileAndPreviewViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<ActionResult<UploadFileAndPreviewViewModel>> UploadFileAndPreview([FromForm] IFormCollection form)
    {
        // The multipart form carries the request JSON in its "request" field and the file as a
        // file part. Only the first file part is read, and any others are ignored.
        var request = JsonConvert.DeserializeObject<UploadFileAndPreviewRequest>(form["request"]);

        var file = Request.Form.Files.FirstOrDefault();
        if (file == null)
        {
            return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
        }

        // Only Excel and CSV have arms, so any other DataSourceType value throws
        // SwitchExpressionException.
        string[] allowedExtensions = request!.FileType switch
        {
            DataSourceType.Excel => [".xls", ".xlsx"],
            DataSourceType.CSV => [".csv"]
        };

        var uploadedExtension = Path.GetExtension(file.FileName);

        // The array match is exact and case-sensitive, so "report.XLSX" is rejected while
        // "report.xlsx" passes.
        if (!allowedExtensions.Contains(uploadedExtension))
        {
            return BadRequest(new { error = _localizer["FileExtensionIsNotAllowed"].ToString() });
        }

        // The saved temp name becomes both the cache key and the FileName returned to the client
        // for later change-file-request calls.
        var (fileName, _) = await _filesService.SaveFormFileToTempFolder(file);

        var dataSourceHandler = _dataSetsService.GetDataSourceHandler(request.FileType);
        var fileParameters = dataSourceHandler.GetFileParameters(fileName);
        // The first parameter of the first group is picked by default. First throws if the handler
        // returns no groups or an empty group.
        var firstFileParameter = fileParameters.First().Value.First();

        var queryData = await dataSourceHandler.GetDataSourceQueryResult(fileName, firstFileParameter);

        // The full result is cached before any trimming, so later reads see every row.
        _cache.Set(fileName, queryData, TimeSpan.FromHours(1));

        // The preview is trimmed on a clone rather than on queryData, which was just stored in the
        // cache.
        var clonedQueryData = queryData.Clone() as QueryData;

        if (request.PreviewCount != null)
        {
            // With PreviewCount 20 and 500 rows, the preview holds 20 rows and TotalCount stays
            // 500. A null PreviewCount returns every row.
            clonedQueryData!.QueryResult = queryData.QueryResult.Take(request.PreviewCount.Value).ToDictionary();
        }

        var uploadFile = new UploadFileAndPreviewViewModel
        {
            FileName = fileName,
            QueryData = clonedQueryData,
            SelectedFileParameter = firstFileParameter,
            FileParameters = fileParameters.SelectMany(r => r.Value).ToArray(),
            TotalCount = queryData.QueryResult.Count
        };

        return Ok(uploadFile);
    }

    [HttpPost]
    [ActionName("upload-file")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = long.MaxValue)]
    [ProducesResponseType(typeof(UploadFileAndPreviewViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> UploadFile([FromForm] IFormCollection form)
    {
        var request = JsonConvert.DeserializeObject<UploadFileRequest>(form["request"]);

        var file = Request.Form.Files.FirstOrDefault();

        if (file == null)
        {
            return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
        }
        
        var fileName = string.Empty;

        // The test matches ".zip" anywhere in the name, so "data.zip.csv" also takes this branch.
        // Archives skip the extension check, and the path returned by extraction becomes fileName.
        if (file.FileName.Contains(".zip"))
        {
            var (pathToFile, _) = await _filesService.SaveFormFileToTempFolder(file);
            fileName = await _filesService.ExtractArhive(pathToFile);
        }
        else
        {
            bool isCorrectExtension = await _downloadWizardService.CheckFileExtensions(file.FileName, request!.FileType);

            if (!isCorrectExtension)
            {
                return BadRequest(new { error = _localizer["FileExtensionIsNotAllowed"].ToString() });
            }
            var (newFileName, _) = await _filesService.SaveFormFileToTempFolder(file);
            fileName = newFileName;
        }

        // In the archive branch this is the first use of request.
        var dataSourceHandler = _dataSetsService.GetDataSourceHandler(request!.FileType);
        var fileParameters = dataSourceHandler.GetFileParameters(fileName);
        var firstFileParameter = fileParameters.First().Value.First();

        // Counts every row in the file, including a possible header row.
        long totalRows = await dataSourceHandler.GetTotalRowsCount(fileName);

        SourceRequest sourceConfig = new()
        {
            SourceName = fileName,
            SourceParameter = firstFileParameter,
            SourceType = request.FileType,
            FirstRowIsNotHeader = false,
            TotalRows = --totalRows
        };

        // No data is passed, only the config. The returned name is the key for every later call on
        // this upload.
        string? cacheSourceConfigName = await _filesWithCacheService.SetSourceCache(new CacheFileRequest<QueryData>(sourceConfig, null));

        var uploadFile = new UploadFileViewModel
        {
            CacheSourceConfigName = cacheSourceConfigName,
            FileName = fileName,
            FileNameInitial = file.FileName,
            SelectedFileParameter = firstFileParameter,
            FileParameters = fileParameters.SelectMany(r => r.Value).ToArray()
        };

        return Ok(uploadFile);
    }

    [HttpGet]
    [ActionName("change-file-request")]
    [ProducesResponseType(typeof(QueryData), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ChangeFileRequest(string fileName, DataSourceType fileType,
        string fileParameter, int previewCount, bool withoutHeaderRow)
    {
        // Re-reads the file with the chosen parameter and header setting, using the temp name from
        // the preview upload.
        var dataSourceHandler = _dataSetsService.GetDataSourceHandler(fileType);

        var queryData = await dataSourceHandler.GetDataSourceQueryResult(
            fileName, fileParameter, withoutHeaderRow: withoutHeaderRow);

        // Overwrites the entry written by UploadFileAndPreview and starts a new one-hour expiry.
        _cache.Set(fileName, queryData, TimeSpan.FromHours(1));

        var clonedQueryData = (QueryData)queryData.Clone();

        // previewCount is required here, and 0 yields an empty QueryResult.
        clonedQueryData.QueryResult = queryData.QueryResult.Take(previewCount)
            .ToDictionary(x => x.Key, x => x.Value);

        return Ok(clonedQueryData);
    }

    [HttpPost]
    [ActionName("change-upload-file-request")]
    [ProducesResponseType(typeof(QueryData), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ChangeUploadFileRequest([FromBody] ChangeUploadFileRequest request)
    {
        var sourceConfig = await _filesWithCacheService.GetSourceConfig(request.CacheSourceConfigName);

        // A new source parameter takes the requested header flag as is, and TotalRows is left
        // unchanged.
        if (request.SourceParameter != null && request.SourceParameter != sourceConfig.SourceParameter)
        {
            sourceConfig.SourceParameter = request.SourceParameter;
            sourceConfig.FirstRowIsNotHeader = request.FirstRowIsNotHeader;
        }
        else if (request.FirstRowIsNotHeader != sourceConfig.FirstRowIsNotHeader)
        {
            sourceConfig.FirstRowIsNotHeader = request.FirstRowIsNotHeader;

            if (request.FirstRowIsNotHeader == false)
            {
                // Treating the first row as a header again removes it from the count: 101 becomes
                // 100.
                sourceConfig.TotalRows = --sourceConfig.TotalRows;
            }
            else
            {
                // Treating the first row as data adds it to the count: 100 becomes 101.
                sourceConfig.TotalRows = ++sourceConfig.TotalRows;
            }
        }

        var requests = new CacheFileRequest<QueryData>(sourceConfig, null);

        // Passing the existing name writes the updated config back under the same key.
        await _filesWithCacheService.SetSourceCache(requests, request.CacheSourceConfigName);

        return Ok(true);
    }

    [HttpPost]
    [ActionName("cache-selected-match-columns")]
    [ProducesResponseType(typeof(QueryData), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CacheSelectedMatchColumns(CacheSelectedMatchColumnsRequest request)
    {
        // The response is true whatever this call does with the name or columns.
        _filesWithCacheService.ChangeSourceMatchingColumns(request.CacheSourceConfigName, request.MatchColumns);

        return Ok(true);
    }

    [HttpPost]
    [ActionName("get-paged-file-data")]
    [ProducesResponseType(typeof(QueryData), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetCacheFileDataPaged(GetPagedFileDataRequest request)
    {
        // A missing cache name returns 200 with an empty body, not an error.
        if (request.CacheSourceConfigName == null)
        {
            return Ok();
        }

        var result = await _downloadWizardService.GetPagedQueryData(request);

        // Any non-success status is reported as FileIsNotFound.
        if (result.Status != Shared.Operations.StatusOperation.Success)
        {
            return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
        }

        var uploadFile = new GetPagedFileDataResponse();
        // Copies the paging fields from the request together with this page of data and the total
        // count.
        uploadFile.CopyBasePaginator(request, result.Result!.QueryData, result.Result.TotalCount);

        return Ok(uploadFile);
    }
    
    [HttpPost]
    [ActionName("delete-file-cache")]
    [ProducesResponseType(typeof(QueryData), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> DeleteFileCache([FromBody] DeleteFileCacheRequest request)
    {
        // A null or empty name returns 400 with body false.
        if (string.IsNullOrEmpty(request.FileName))
        {
            return BadRequest(false);
        }

        // The key is the temp file name that UploadFileAndPreview and ChangeFileRequest used for
        // _cache.Set.
        await _cache.RemoveAsync(request.FileName);
        return Ok(true);
    }
    
}
