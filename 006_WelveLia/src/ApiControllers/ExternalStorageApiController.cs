/*
 * Exposes external file storage over HTTP: listing files, capacity statistics, upload, update,
 * usage lookup and deletion, all delegated to IExternalStorageService. Download works in two
 * steps: an authenticated caller gets a token for a file id, then anyone holding that token can
 * fetch the file at the anonymous download endpoint. Upload, token generation and delete pass the
 * caller's user id as a string, read from the claims principal through UserDto. Upload, update and
 * delete need the edit permission key and a Pro licence, while the read endpoints need the view
 * key.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.StaticFiles;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.ExternalStorage;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Storage;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace WelveLia.ApiControllers;

[Authorize]
[BaseLicensedResource]
[Route("api/v0/external-storage")]
[Tags("External Storage API")]
[ApiController]
public class ExternalStorageApiController : ControllerBase
{
    /// <summary>
    /// Performs all storage work; the controller only adds routing, access attributes and HTTP
    /// result shaping.
    /// </summary>
    private readonly IExternalStorageService _storageService;

    public ExternalStorageApiController(
        IExternalStorageService storageService
    )
    {
        _storageService = storageService;
    }


    [HttpGet]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey")]
    public async Task<IReadOnlyCollection<StorageFileGetDto>> GetList(CancellationToken cancellationToken)
    {
        return await _storageService.GetList(cancellationToken);
    }
    
    [HttpGet("capacity")]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey")]
    public async Task<StorageCapacityStatisticsDto> GetCapacityStatistics(CancellationToken cancellationToken)
    {
        return await _storageService.GetCapacityStatistics(cancellationToken);
    }
    
    [ProLicensedResource]
    [HttpPost("upload")]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey")]
    public async Task<Guid> Upload(IFormFile file, CancellationToken cancellationToken)
    {
        // The uploader is identified by the id UserDto reads from the current claims principal,
        // converted to a string.
        return await _storageService.Upload(new UserDto(User).Id.ToString(), file, cancellationToken: cancellationToken);
    }
    
    /// <summary>Получить токен на расшаренный доступ к файлу</summary>
    [HttpGet("download-token/{fileId}")]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey", "ModuleProcessMapPrefixModuleActionsViewKey")]
    public async Task<string> GenerateDownloadToken([FromRoute] Guid fileId, CancellationToken cancellationToken)
    {
        // The token is issued for the calling user; reaching this action involves the two
        // permission keys listed on the attribute above.
        return await _storageService.GenerateDownloadToken(new UserDto(User).Id.ToString(), fileId, cancellationToken);
    }
    
    /// <summary>Скачать файл по токену доступа</summary>
    [HttpGet("download")]
    [AllowAnonymous]
    public async Task<IActionResult> Download([FromQuery] [Required] string token, CancellationToken cancellationToken)
    {
        // AllowAnonymous overrides the class-level Authorize, so the token is the only credential
        // here; the service resolves both the stream and the file name from it.
        var (stream, fileName) = await _storageService.DownloadAsStream(token, cancellationToken);
        // The MIME type is guessed from the file name's extension, for example "report.pdf" gives
        // application/pdf; unknown extensions fall back to a generic binary type.
        if (!_contentTypeProvider.TryGetContentType(fileName, out var contentType))
        {
            contentType = "application/octet-stream";
        }

        // Supplying a file name makes the response an attachment with that name, and the stream
        // result disposes the stream after writing it.
        return File(stream, contentType, fileName);
    }

    /// <summary>
    /// Built once and shared by all requests, since it is only used for lookups.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider _contentTypeProvider = new ();
    
    /// <summary>Обновить параметры файла</summary>
    [ProLicensedResource]
    [HttpPut("{fileId}")]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey")]
    public async Task<IActionResult> Update(
        Guid fileId,
        [FromBody] StorageFileUpdateDto dto,
        CancellationToken cancellationToken
    )
    {
        await _storageService.Update(fileId, dto, cancellationToken);

        // A successful update returns 204 with an empty body.
        return NoContent();
    }

    /// <summary>Получить список использования файлов в бизнес-процессах</summary>
    [HttpPost("usage")]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey")]
    public async Task<IReadOnlyCollection<StorageFileUsageDto>> Usage(
        [FromBody] Guid[] fileIds,
        CancellationToken cancellationToken = default
    )
    {
        // POST is used so the array of file ids can travel in the request body.
        return await _storageService.Usage(fileIds, cancellationToken);
    }
    
    /// <summary>Удалить файлы</summary>
    [ProLicensedResource]
    [HttpDelete]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey")]
    public async Task<IActionResult> Delete(Guid[] fileIds, CancellationToken cancellationToken)
    {
        await _storageService.Delete(new UserDto(User).Id.ToString(), fileIds, cancellationToken);
        return NoContent();
    }
}
