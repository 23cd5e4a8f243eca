/*
 * Accepts an Excel or CSV upload for a data source's extra parameters. It checks the file's
 * extension against the requested data source type, saves the file to a temporary folder, and asks
 * the matching data source handler to read parameters from it. On success it returns the saved
 * name with the parameter mapping; a missing file or a wrong extension gives a 400 with a
 * localized message. Requests may be up to 1073741824 bytes, which is 1024³, or 1 GiB.
 */
using Microsoft.Extensions.Localization;
using System.Runtime.CompilerServices;
using WelveLia.Application.Handlers.DataHandlers;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace WelveLia.ApiControllers;

[Authorize]
[Route("api/v0/files/[action]")]
[Tags("Files API")]
[ApiController]
public class FilesApiController : ControllerBase
{
    private readonly FilesService _filesService;
    private readonly DataSetsService _dataSetsService;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public FilesApiController(
        FilesService filesService,
        DataSetsService dataSetsService,
        IStringLocalizer<SharedResource> localizer
    )
    {
        _filesService = filesService;
        _dataSetsService = dataSetsService;
        _localizer = localizer;
    }

    /// <summary>
    /// Загрузить файл для дополнительных параметров источника данных
    /// </summary>
    [HttpPost]
    [ProLicensedResource]
    [RequestSizeLimit(1073741824L)]
    [ActionName("upload-datafile")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> UploadDataFile(
        DataSourceType datasource_type_id
    )
    {
        // The file is read straight from the form rather than bound as a parameter; only the first
        // file is used and any others are ignored.
        IFormFile? file = Request.Form.Files.FirstOrDefault();

        if (file == null)
        {
            return BadRequest(new
            {
                error = _localizer["FileIsNotFound"].ToString(),
            });
        }

        // Types other than Excel and CSV throw here instead of producing a 400 response.
        string[] allowedExtensions = datasource_type_id switch
        {
            DataSourceType.Excel => [".xls", ".xlsx"],
            DataSourceType.CSV => [".csv"],
            _ => throw new SwitchExpressionException(datasource_type_id)
        };

        // The extension keeps its leading dot and its case, and the comparison is exact, so
        // "data.XLSX" yields ".XLSX", which is not in the list and is rejected.
        string extension = Path.GetExtension(file.FileName);

        if (!allowedExtensions.Contains(extension))
        {
            return BadRequest(new
            {
                error = _localizer["FileExtensionIsNotAllowed"].ToString(),
            });
        }

        // Only the first tuple element is kept; that value is handed to the handler and returned
        // to the client as File_name.
        var (uploaded, _) = await _filesService.SaveFormFileToTempFolder(file);

        IDataSource dataSource = _dataSetsService.GetDataSourceHandler(datasource_type_id);
        Dictionary<string, List<string>> mapping = dataSource.GetFileParameters(uploaded, true);

        var result = new { File_name = uploaded, Parameters = mapping };

        return Ok(result);
    }
}
