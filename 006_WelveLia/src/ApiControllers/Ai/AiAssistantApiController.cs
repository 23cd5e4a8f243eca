/*
 * Exposes the AI chat assistant over HTTP under api/v0/ai-assistant. Each action builds a UserDto
 * from the request's claims principal and forwards the call, with the request's cancellation
 * token, to IAiAssistantService. Every action carries the same three gates: the pro licence
 * attribute, the permission attribute with a single view key, and Authorize. CancelGeneration is
 * the only action that queries the database itself; it checks that the caller owns the session
 * before asking the service to stop. Send also forwards the address the client used and the
 * caller's bearer token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Gpt;
using WelveLia.Common.Extensions;
using WelveLia.Extensions;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// API для ИИ чата
/// </summary>
/// <remarks>
/// Предоставляет методы для работы с ИИ агентом: информация о истории чата, чтение/удаление сессий,
/// отправка сообщения боту
/// </remarks>
[ApiController]
[Tags("Ai Assistant API")]
[Route("api/v0/ai-assistant/[action]")]
public class AiAssistantApiController : ControllerBase
{
    /// <summary>
    /// Holds all session and message logic; the actions here only bind input, attach the caller's
    /// identity and pass the service's return value through.
    /// </summary>
    private readonly IAiAssistantService _aiAssistantService;
    /// <summary>
    /// Used only by CancelGeneration for its ownership check; the other actions leave data access
    /// to the service.
    /// </summary>
    private readonly PSDatabaseContext _db;

    public AiAssistantApiController(
        IAiAssistantService aiAssistantService,
        PSDatabaseContext db)
    {
        _aiAssistantService = aiAssistantService;
        _db = db;
    }
    
    /// <summary>
    /// Возвращает чат
    /// </summary>
    /// <param name="id">Id чата (не обязательный параметр)</param>
    /// <remarks>Если Id не будет указан, то вернётся первый чат в списке</remarks>
    /// <returns></returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpGet]
    [ActionName("get-session")]
    public async Task<IActionResult> GetSession([FromQuery] Guid? id, CancellationToken ct)
    {
        // The caller's identity travels with the optional id; this action does not choose a
        // session when id is null, because that choice happens inside the service call.
        var sessions = await _aiAssistantService.GetSessionAsync(id, new UserDto(User), ct);
        return Ok(sessions);
    }

    /// <summary>
    /// Возвращает список всех чатов пользователя
    /// </summary>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpGet]
    [ActionName("get-list")]
    public async Task<IActionResult> GetSessions(CancellationToken ct)
    {
        var sessions = await _aiAssistantService.GetSessionsAsync(new UserDto(User), ct);
        return Ok(sessions);
    }

    /// <summary>
    /// Помечает сообщение в чате как прочитанное
    /// </summary>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("mark-read")]
    public async Task<IActionResult> MarkRead([FromBody] MarkAiChatReadDto request, CancellationToken ct)
    {
        // Both ids are read from the JSON body, and the service's return value is sent back
        // unchanged as the response body.
        var activity = await _aiAssistantService.MarkReadAsync(
            request.SessionId,
            request.ResponseId,
            new UserDto(User),
            ct);
        return Ok(activity);
    }

    /// <summary>
    /// Метод для добавления сообщения в сессию
    /// </summary>
    /// <param name="files">Файлы для прикрепления к сообщению</param>
    /// <param name="command">Команда к боту</param>
    /// <param name="message">Тело сообщения</param>
    /// <param name="messageId">Индентификатор сообщения</param>
    /// <param name="sessionId">Индентификатор сессии</param>
    /// <param name="attachedFiles">Массив ранее сохранённых файлов для прикрепления</param>
    /// <param name="metadata">Дополнительные данные, переданные пользователем</param>
    /// <param name="pinnedMaps">Закреплённые карты</param>
    /// <returns></returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("send")]
    public async Task<ActionResult<Guid>> Send(
        [FromForm] IFormFileCollection? files,
        [FromForm] string? command,
        [FromForm] string message,
        [FromForm] string? messageId,
        [FromForm] Guid sessionId,
        [FromForm] Guid[]? attachedFiles,
        [FromForm] string? metadata,
        [FromForm] string? pinnedMaps,
        CancellationToken ct)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        // The token is read from the incoming request and forwarded as is. Its value when no
        // bearer header is present depends on GetBearerToken.
        var authToken = Request.GetBearerToken();

        // Everything about the message, including uploaded files, previously stored file ids and
        // the raw metadata and pinnedMaps strings, goes to the service unparsed. The response is
        // sent only after this call completes.
        await _aiAssistantService.ProcessUserMessageAsync(
            sessionId,
            new UserDto(User),
            command,
            message,
            messageId,
            files,
            attachedFiles,
            metadata,
            pinnedMaps,
            baseUrl,
            authToken,
            ct);
        return Ok();
    }

    /// <summary>
    /// Метод для переименования сессии
    /// </summary>
    /// <param name="request">Индентификатор сессии и новое имя</param>
    /// <returns></returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPut]
    [ActionName("rename-session")]
    public async Task<IActionResult> RenameSession([FromBody] RenameSessionDto request, CancellationToken ct)
    {
        // Session id and new name both come from the JSON body. No check of the name happens at
        // this layer.
        await _aiAssistantService.RenameSessionAsync(request.SessionId, new UserDto(User), request.NewName, ct);
        return Ok();
    }
    
    /// <summary>
    /// Метод для удаления сессии
    /// </summary>
    /// <param name="sessionId">Индентификатор сессии (подставить из списка)</param>
    /// <returns></returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpDelete]
    [ActionName("delete-session")]
    public async Task<IActionResult> DeleteSession(Guid sessionId, CancellationToken ct)
    {
        // sessionId has no binding attribute and is not in the route template, so ApiController
        // inference binds it from the query string.
        await _aiAssistantService.DeleteSessionAsync(sessionId, new UserDto(User), ct);
        return Ok();
    }
    
    /// <summary>
    /// Метод для прерывания ответа от ИИ
    /// </summary>
    /// <param name="sessionId">Индентификатор сессии (подставить из списка)</param>
    /// <returns></returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("cancel-generation")]
    public async Task<IActionResult> CancelGeneration([FromQuery] Guid sessionId, CancellationToken ct)
    {
        // A session matches only if its id is the requested one, the caller created it, and
        // DeletedOn is null. AsNoTracking fits here because this is a read-only existence check.
        var userId = new UserDto(User).Id;
        var sessionExists = await _db.AiSessions
            .AsNoTracking()
            .AnyAsync(session => session.Id == sessionId
                                 && session.CreatedBy == userId
                                 && session.DeletedOn == null,
                ct);

        // Sessions that are missing, belong to someone else, or are soft-deleted all produce the
        // same 404, so the response does not reveal which case applies.
        if (!sessionExists)
        {
            return NotFound();
        }

        // CancelGeneration is called synchronously with only the session id. The 200 is returned
        // as soon as this call returns.
        _aiAssistantService.CancelGeneration(sessionId);

        return Ok();
    }
    
    /// <summary>
    /// Двигает позицию вкладки вверх или вниз
    /// </summary>
    /// <param name="sessionId">Индентификатор сессии</param>
    /// <param name="direction">Направление, значение <b>1</b> - вниз; значение <b>0</b> - вверх</param>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("move-session")]
    public async Task<IActionResult> MoveSession([FromQuery] Guid sessionId, [FromQuery] int direction,
        CancellationToken ct)
    {
        // direction is passed through as a raw int. The docs give 1 for down and 0 for up, but no
        // other value is rejected at this layer.
        await _aiAssistantService.MoveSessionAsync(sessionId, direction, new UserDto(User), ct);
        return Ok();
    }
    
    /// <summary>
    /// Метод выбора "ветки" диалога с "ИИ"
    /// </summary>
    /// <param name="sessionId">Индентификатор "чата"</param>
    /// <param name="messageId">Индентификатор сообщения</param>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("select-branch")]
    public async Task<IActionResult> SelectBranch([FromQuery] Guid sessionId, [FromQuery] Guid messageId,
        CancellationToken ct)
    {
        // Both ids come from the query string, and which message becomes the active branch is
        // resolved by the service.
        await _aiAssistantService.SelectBranchAsync(sessionId, messageId, new UserDto(User), ct);
        return Ok();
    }
    
    /// <summary>
    /// Закрепляет чат
    /// </summary>
    /// <param name="sessionId">Индентификатор сессии чата</param>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("pin-session")]
    public async Task<IActionResult> PinSession([FromQuery] Guid sessionId, CancellationToken ct)
    {
        await _aiAssistantService.PinSessionAsync(sessionId, new UserDto(User), ct);
        return Ok();
    }

    /// <summary>
    /// Открепляет чат
    /// </summary>
    /// <param name="sessionId">Индентификатор сессии чата</param>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpPost]
    [ActionName("unpin-session")]
    public async Task<IActionResult> UnpinSession([FromQuery] Guid sessionId, CancellationToken ct)
    {
        await _aiAssistantService.UnpinSessionAsync(sessionId, new UserDto(User), ct);
        return Ok();
    }

    /// <summary>
    /// Ищет сообщения по всем чатам пользователя
    /// </summary>
    /// <param name="query">Поисковая фраза</param>
    /// <param name="limit">Максимальное количество результатов</param>
    /// <returns>Список найденных сообщений с краткой информацией о чате</returns>
    [ProLicensedResource]
    [ActionAccessByPermission(new[] {"ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey"})]
    [Authorize]
    [HttpGet]
    [ActionName("search")]
    public async Task<IActionResult> SearchMessages([FromQuery] string query, [FromQuery] int limit = 20, CancellationToken ct = default)
    {
        // limit defaults to 20 when omitted and is not clamped here, so 0 or a negative number
        // reaches the service as sent.
        var results = await _aiAssistantService.SearchMessagesAsync(query, limit, new UserDto(User), ct);
        return Ok(results);
    }
}
