/*
 * Exposes HTTP endpoints to upload, read and delete chat image attachments for the current user.
 * Upload checks the form fields and then confirms in the database that the caller created the
 * target AI session. Only after that does it stream the file to the attachment service, turning
 * that service's content-type and pending-limit exceptions into 422 and 409. Get and delete pass
 * the caller's id straight to the service, without a local ownership check. A null from get
 * becomes 404, and an UnauthorizedAccessException from delete becomes 403.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services.ChatAttachments;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Infrastructure.Features;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.Intelligence;

/// <summary>
/// Чат-вложения (<c>api/v0/intelligence/chat/attachments/*</c>).
/// <para>
/// Multipart-загрузка для изображений в чате.
/// </para>
/// <para>
/// Авторизация: владелец сессии — текущий юзер.
/// </para>
/// </summary>
[ApiController]
[Authorize]
[Tags("Chat Attachments")]
[RequireFeature("process_mining_module")]
[Route("api/v0/intelligence/chat/attachments/[action]")]
public sealed class ChatAttachmentsApiController(
    IChatAttachmentService attachmentService,
    PSDatabaseContext psDatabase)
    : ControllerBase
{
    private readonly IChatAttachmentService _attachmentService = attachmentService;
    /// <summary>
    /// The database context is read only by the session ownership check; attachment storage itself
    /// goes through the service.
    /// </summary>
    private readonly PSDatabaseContext _psDatabase = psDatabase;

    /// <summary>
    /// Загрузка изображения в чат. Принимает multipart/form-data с полями
    /// <c>file</c> и <c>sessionId</c>.
    /// </summary>
    [HttpPost]
    [ActionName("upload")]
    [ProducesResponseType(typeof(ChatAttachmentRef), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    [RequestSizeLimit(104857600L)]
    public async Task<IActionResult> Upload(
        IFormFile file,
        [FromForm] Guid sessionId,
        CancellationToken cancellationToken)
    {
        // A missing or zero-length file is rejected before any database query or stream is opened.
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "Файл пуст" });
        // A non-nullable Guid form field that is absent binds to Guid.Empty, so this catches a
        // missing sessionId.
        if (sessionId == Guid.Empty)
            return BadRequest(new { error = "sessionId обязателен" });

        // The caller's id is taken from the authenticated claims principal.
        var currentUser = new UserDto(User);
        // This returns false both when the session does not exist and when another user created
        // it, so both cases end as 403 rather than 404.
        var ownsSession = await IsSessionOwnedByCurrentUserAsync(sessionId, currentUser.Id, cancellationToken);
        if (!ownsSession)
            return Forbid();

        try
        {
            // Await using disposes the request stream after UploadAsync completes, including when
            // it throws.
            await using var content = file.OpenReadStream();
            var attachment = await _attachmentService.UploadAsync(
                sessionId, currentUser.Id,
                file.FileName, file.ContentType ?? string.Empty,
                content, cancellationToken);
            // Other exceptions from the service are not caught here and propagate out of the
            // action.
            return Ok(attachment);
        }
        catch (InvalidContentTypeException ex)
        {
            return UnprocessableEntity(new { error = ex.Message });
        }
        catch (MaxPendingExceededException ex)
        {
            return Conflict(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Метаданные загруженного вложения по id.
    /// </summary>
    [HttpGet("{id:guid}")]
    [ActionName("get")]
    [ProducesResponseType(typeof(ChatAttachmentRef), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetById(
        [FromRoute] Guid id,
        CancellationToken cancellationToken)
    {
        var currentUser = new UserDto(User);
        // The caller's id is passed so the service can decide what this user may see; a null
        // result becomes 404.
        var attachment = await _attachmentService.GetAsync(id, currentUser.Id, cancellationToken);
        return attachment is null ? NotFound() : Ok(attachment);
    }

    /// <summary>
    /// Удаляет вложение.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [ActionName("delete")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> DeleteById(
        [FromRoute] Guid id,
        CancellationToken cancellationToken)
    {
        var currentUser = new UserDto(User);
        try
        {
            // This endpoint does no local ownership check; the service signals refusal by throwing
            // UnauthorizedAccessException, which maps to 403.
            await _attachmentService.DeleteAsync(id, currentUser.Id, cancellationToken);
            return NoContent();
        }
        catch (UnauthorizedAccessException)
        {
            return Forbid();
        }
    }

    /// <summary>
    /// Проверка владения сессией через БД по <see cref="AiSession"/>.
    /// </summary>
    private async Task<bool> IsSessionOwnedByCurrentUserAsync(
        Guid sessionId,
        Guid userId,
        CancellationToken cancellationToken) =>
        await _psDatabase.AiSessions
            .AsNoTracking()
            .AnyAsync(
                s => s.Id == sessionId && s.CreatedBy == userId,
                cancellationToken);
}
