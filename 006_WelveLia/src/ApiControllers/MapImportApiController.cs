/*
 * Accepts map imports over HTTP in two forms, an uploaded file or a JSON body, and also builds a
 * shape comparison against an uploaded Visio file. The file import checks the extension, then
 * wraps the open upload stream and the request fields into a MapImportCommand and
 * MapImportOptions. It hands both, together with the caller, to the import service. The comparison
 * action reads the first uploaded file and a JSON settings field, and calls VisioImportHelper
 * directly without any service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models;
using WelveLia.Models.Requests;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ImportMapFromJson;
using WelveLia.Services.ProcessModeling.Map.Import;
using WelveLia.ViewModels.Map.Import;
using WelveLia.Shared.Enums;
using System.Net.Mime;

namespace WelveLia.ApiControllers;

/// <summary>
/// Every action requires an authenticated user and a Pro licence. Only the file import also requires
/// the MapEditor role on the map.
/// </summary>
[Authorize]
[Route("api/v0/import/[action]")]
[ApiController]
[ProLicensedResource]
[Tags("Import API")]
public class MapImportApiController(IMapImportService mapImportService, IStringLocalizer<SharedResource> localizer) : ControllerBase
{
    private readonly IMapImportService _mapImportService = mapImportService;
    private readonly IStringLocalizer<SharedResource> _localizer = localizer;

    /// <summary>
    /// gets io as multipart/form-data and imports a process file into map
    /// </summary>
    [HttpPost]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ActionName("map-from-binary")]
    [Consumes(MediaTypeNames.Multipart.FormData)]
    [Produces(MediaTypeNames.Application.Json)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    public async Task<IActionResult> ImportFromFile([FromForm] MapImportRequest request,
        CancellationToken cancellationToken)
    {
        // The allowed extensions include the leading dot, which matches what Path.GetExtension
        // returns.
        ReadOnlySpan<string> validExtensions = [".pmm", ".bpmn", ".vsdx", ".xml"];


        var fileExtension = Path.GetExtension(request.File.FileName);

        // Contains compares the strings exactly. So "plan.BPMN" yields ".BPMN" and is rejected
        // with 400, and a name with no extension yields an empty string that is rejected too.
        if (!validExtensions.Contains(fileExtension)) return BadRequest(new { error = _localizer["FileExtensionIsNotAllowed"] });

        // The stream is disposed when this method returns, so the import service must finish
        // reading it within the awaited Import call.
        await using var stream = request.File.OpenReadStream();

        // TimeStamp holds UTC ticks taken when the command is built. Format is derived from the
        // extension already checked above, so only the four listed extensions reach that lookup.
        var command = new MapImportCommand()
        {
            MapId = request.MapId,
            ImportData = stream,
            BranchId = request.BranchId,
            ActionId = request.ActionId,
            Notation = request.Notation,
            Importer = User.ToShortUserDto(),
            TimeStamp = DateTime.UtcNow.Ticks,
            Format = fileExtension.GetByDescription<PsFileFormat>()
        };

        var options = new MapImportOptions()
        {
            ImportChildMap = request.ImportChildMap,
            ImportOssProps = request.ImportOssProps,
            ImportComments = request.ImportComments,
            VisioComparison = request.VisioComparison
        };

        var result = await _mapImportService.Import(new UserDto(User), command, options, cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// imports maps sent as JSON into a map; the service checks edit rights on the map itself
    /// </summary>
    [HttpPost]
    [ActionName("map-from-json")]
    public Task<Guid> ImportFromJson([FromBody] ImportMapFromJsonDto dto,
        [FromServices] IImportMapFromJsonService importMapFromJsonService, CancellationToken cancellationToken) =>
        importMapFromJsonService.Import(dto, new UserDto(User), cancellationToken);

    /// <summary>
    /// generates comparison of shapes between current map and imported visio
    /// </summary>
    [HttpPost]
    [ActionName("visio-comparison")]
    public IReadOnlyCollection<VisioComparisionGetModel> GenerateVisioComparisions([FromForm] IFormCollection form)
    {
        if (form == null)
        {
            throw new ArgumentException();
        }

        // The file is read from Request.Form rather than from the bound form parameter, and only
        // the first one is used; any extra files are ignored.
        IFormFile? file = Request.Form.Files.FirstOrDefault();
        if (file == null)
        {
            throw new ArgumentException(_localizer["FileIsNotFound"]);
        }

        var settingsParam = form["settings"];
        // The "settings" form field is expected to hold the comparison settings as JSON.
        var settings = JsonConvert.DeserializeObject<VisioComparisionSettingsModel>(settingsParam!);

        using Stream readStream = file.OpenReadStream();
        var result = VisioImportHelper.GenerateComparison(readStream, settings!);
        return result;
    }
}
