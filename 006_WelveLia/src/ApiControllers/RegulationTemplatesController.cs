/*
 * Exposes the HTTP API for regulation templates: listing, fetching, creating, updating and
 * deleting templates, managing DOCX style files, and exporting a regulation document for a map and
 * branch. The class-level attributes require an authenticated caller and apply the blocked-token
 * and base-licence filters to every action. Editing actions also need a specific permission, and
 * most of them need a pro licence. Each action builds a UserDto from the request's claims
 * principal and delegates to IRegulationTemplateService, so the controller only validates input,
 * checks access and shapes HTTP responses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Extensions;
using WelveLia.Export.TipTapToDocx.NodeHandlers;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.RegulationTemplates;
using WelveLia.Resources;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers;

[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[ApiController]
[Route("api/v0/regulation-templates")]
[Tags("Regulation Templates API")]
public class RegulationTemplatesController : ControllerBase
{
    /// <summary>
    /// Equals 100 × 1024 × 1024 bytes. RequestSizeLimit on UploadStyleFile uses it to cap the whole
    /// request body, multipart framing included, and ValidateStyleFileAsync uses it to check the
    /// file length. The localized error text hardcodes "100 МБ", so that text must change with this
    /// value.
    /// </summary>
    private const long MaxStyleFileSizeBytes = 104_857_600; // 100 МБ
    /// <summary>
    /// Custom response header through which Export passes a percent-encoded warning to the client.
    /// </summary>
    private const string ExportWarningHeader = "X-Regulation-Export-Warning";

    private readonly IRegulationTemplateService _regulationTemplateService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public RegulationTemplatesController(
        IRegulationTemplateService regulationTemplateService,
        IAccessEvaluationService accessEvaluationService,
        IStringLocalizer<SharedResource> localizer)
    {
        _regulationTemplateService = regulationTemplateService;
        _accessEvaluationService = accessEvaluationService;
        _localizer = localizer;
    }

    [HttpGet]
    public async Task<RegulationTemplateListItem[]> GetAll(CancellationToken cancellationToken)
    {
        // Unlike GetById, this action passes no user to the service.
        var result = await _regulationTemplateService.GetAllAsync(cancellationToken);
        return result;
    }

    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(RegulationTemplateDetailResponse))]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetById(Guid id, CancellationToken cancellationToken)
    {
        var result = await _regulationTemplateService.GetByIdAsync(id, new UserDto(User), cancellationToken);
        // A null result from the service becomes 404, and any other result becomes 200 with the
        // detail in the body.
        return result is null ? NotFound() : Ok(result);
    }

    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateRegulationTemplateRequest request, CancellationToken cancellationToken)
    {
        // Create passes the user Id as is, while Update, Delete and the style-file actions pass
        // Id.ToString().
        var id = await _regulationTemplateService.CreateAsync(new UserDto(User).Id, request, cancellationToken);
        return Ok(id);
    }

    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateRegulationTemplateRequest request, CancellationToken cancellationToken)
    {
        // The call's result is not inspected, so reaching the next line always produces 204 with
        // no body.
        await _regulationTemplateService.UpdateAsync(id, new UserDto(User).Id.ToString(), request, cancellationToken);
        return NoContent();
    }

    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        await _regulationTemplateService.DeleteAsync(id, new UserDto(User).Id.ToString(), cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Listing style files needs the edit permission but, unlike upload and delete, not the pro
    /// licence.
    /// </summary>
    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [HttpGet("style-files")]
    public async Task<IReadOnlyCollection<StorageFileGetDto>> GetStyleFiles(CancellationToken cancellationToken)
    {
        var files = await _regulationTemplateService.GetStyleFilesAsync(new UserDto(User).Id.ToString(), cancellationToken);
        return files;
    }

    /// <summary>
    /// Загружает файл-стиль шаблона в формате DOCX.
    /// </summary>
    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [HttpPost("style-files")]
    [RequestSizeLimit(MaxStyleFileSizeBytes)]
    public async Task<IActionResult> UploadStyleFile(IFormFile file, CancellationToken cancellationToken)
    {
        // The file is validated before the service sees it, and any failure becomes a 400 carrying
        // the localized message.
        var validationError = await ValidateStyleFileAsync(file, cancellationToken);
        if (validationError != null)
        {
            return BadRequest(validationError);
        }

        var id = await _regulationTemplateService.UploadStyleFileAsync(new UserDto(User).Id.ToString(), file, cancellationToken);
        return Ok(id);
    }

    [ActionAccessByPermission("ModuleProcessMapFunctionsExportTemplatesActionsEditKey")]
    [ProLicensedResource]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [HttpDelete("style-files/{fileId:guid}")]
    public async Task<IActionResult> DeleteStyleFile(Guid fileId, CancellationToken cancellationToken)
    {
        await _regulationTemplateService.DeleteStyleFileAsync(new UserDto(User).Id.ToString(), fileId, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Returns null if the file passes and a localized message otherwise. The checks run cheapest
    /// first: declared length, then file name, and only then a full read and parse. For example, a
    /// 5 MB "Styles.DOCX" passes the extension check because the comparison ignores case, and it is
    /// then buffered and parsed.
    /// </summary>
    private async Task<string?> ValidateStyleFileAsync(IFormFile file, CancellationToken cancellationToken)
    {
        if (file.Length > MaxStyleFileSizeBytes)
        {
            return _localizer["Размер файла стилей не должен превышать 100 МБ"].Value;
        }

        if (!file.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            return _localizer["Допускается только формат DOCX"].Value;
        }

        // Reads the entire upload into memory, up to 100 MB, and ToArray makes a second copy of
        // those bytes for the parser.
        await using var memoryStream = new MemoryStream();
        await file.CopyToAsync(memoryStream, cancellationToken);

        if (!StyleFileIntegrator.IsValidWordDocument(memoryStream.ToArray()))
        {
            return _localizer["Файл повреждён или имеет неверный формат. Пожалуйста, выберите корректный DOCX-файл."].Value;
        }

        return null;
    }

    /// <summary>
    /// Формирует регламент по выбранному шаблону для карты и ветки. Если при формировании
    /// возникло предупреждение, оно передаётся в заголовке <see cref="ExportWarningHeader"/>.
    /// </summary>
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [HttpPost("{id:guid}/export")]
    public async Task<IActionResult> Export(Guid id, [FromBody] ExportRegulationRequest request, CancellationToken cancellationToken)
    {
        // An absent or all-zero id in the JSON body binds to Guid.Empty. Unlike the style-file
        // errors, these messages are not localized.
        if (request.MapId == Guid.Empty)
        {
            return BadRequest("mapId обязателен для экспорта регламента");
        }

        if (request.BranchId == Guid.Empty)
        {
            return BadRequest("branchId обязателен для экспорта регламента");
        }

        var user = new UserDto(User);

        // Only Reader access to the map is checked here; the template id is passed on unchecked. A
        // denial throws AccessValidationException instead of returning an action result.
        if (await _accessEvaluationService.IsResourceAccessible(
                user,
                AccessRuleResourceType.Map,
                AccessRole.Reader,
                request.MapId.ToString(),
                cancellationToken) == false)
        {
            throw new AccessValidationException();
        }

        // The caller's bearer token is taken from the request and handed to ExportAsync together
        // with the user.
        var bearerToken = Request.GetBearerToken();

        var exportResult = await _regulationTemplateService.ExportAsync(
            id,
            request.MapId,
            request.BranchId,
            user,
            bearerToken,
            cancellationToken);

        if (exportResult.Warning is not null)
        {
            // EscapeDataString percent-encodes spaces and non-ASCII text so the warning fits in a
            // header, so clients must decode it. For example, "a b" becomes "a%20b".
            Response.Headers[ExportWarningHeader] = Uri.EscapeDataString(exportResult.Warning);
        }

        // Supplying a file name makes the response a DOCX attachment download.
        return File(exportResult.DocxBytes,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            exportResult.FileName);
    }
}
