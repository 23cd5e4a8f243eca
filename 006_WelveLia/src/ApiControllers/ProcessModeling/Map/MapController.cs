using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Common.Extensions;
using WelveLia.Models.Audit;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
/// API контроллер для операций на документом БПМ
/// </summary>
[ApiController]
[Route("api/v0/maps")]
[Produces("application/json")]
[Consumes("application/json")]
[Tags("Maps API")]
[Authorize]
[CheckBlockedTokens]
[Infrastructure.Auth.Licence.ProLicensedResource]
public class MapController : ControllerBase
{
    /// <summary>
    /// Every action here requires an authenticated caller, passes the blocked-token check and needs
    /// the Pro licence. Actions that take a mapId also declare a minimum map role through
    /// ResourceAccess, which reads the route value marked ResourceId. Delete needs Owner, reads
    /// need Viewer, and the other map edits need Executor.
    /// </summary>
    private readonly IMapApplicationService _mapService;
    private readonly IMapMetadataService    _mapMetadataService;
    private readonly IMapUsageService       _mapUsageService;
    private readonly SignalRService         _signalRService;
    private readonly ISecurityAuditService  _securityAuditService;
    private readonly IUsersService          _usersService;
    private readonly ILogger<MapController> _logger;

    public MapController(
        IMapApplicationService mapService,
        IMapMetadataService    mapMetadataService,
        IMapUsageService       mapUsageService,
        SignalRService         signalRService,
        ISecurityAuditService  securityAuditService,
        IUsersService          usersService,
        ILogger<MapController> logger)
    {
        _mapService         = mapService;
        _mapMetadataService = mapMetadataService;
        _mapUsageService    = mapUsageService;
        _signalRService     = signalRService;
        _securityAuditService = securityAuditService;
        _usersService       = usersService;
        _logger             = logger;
    }

    #region Requests & Responses

    /// <summary>
    /// Запрос для создания карты
    /// </summary>
    public sealed record CreateMapRequest
    {
        /// <summary>
        /// Наименование карты
        /// </summary>
        [Required, StringLength(2000, MinimumLength = 3)]
        public required string Title { get; init; }

        /// <summary>
        /// Нотация для новой карты
        /// </summary>
        [Required, JsonPropertyName("notation")]
        public required string Notation { get; init; }

        /// <summary>
        /// Уровень детализации
        /// </summary>
        [Required]
        public required byte Level { get; init; }
        
        /// <summary>
        /// Опциональный вариант нотации (например "default", "custom")
        /// </summary>
        [StringLength(50)]
        public string? NotationVariant { get; init; }

        /// <summary>
        /// Идентификатор родительской карты, в рамках которой будет создаваться данная карта
        /// </summary>
        public Guid? ParentMapId { get; init; }
    }

    /// <summary>
    /// Ответ при создании карты
    /// </summary>
    public sealed record CreateMapResponse
    {
        /// <summary>
        /// Идентификатор созданный карта
        /// </summary>
        public required Guid MapId { get; init; }

        /// <summary>
        /// Идентификатор созданной ветви
        /// </summary>
        public required Guid BranchId { get; init; }
    }

    /// <summary>
    /// Запрос для обновления заголовка карты
    /// </summary>
    public sealed record UpdateMapTitleRequest
    {
        /// <summary>
        /// Новый заголовок карты
        /// </summary>
        [Required, StringLength(2000, MinimumLength = 3)]
        public required string Title { get; init; }
    }

    /// <summary>
    /// Запрос для обновления уровня карты
    /// </summary>
    public sealed record UpdateMapLevelRequest
    {
        /// <summary>
        /// Новый уровень карты
        /// </summary>
        [Required]
        public required byte Level { get; init; }
    }

    /// <summary>
    /// Запрос для обновления идентификатора карты (ручная нумерация процессов)
    /// </summary>
    public sealed record UpdateMapIdentifierRequest
    {
        /// <summary>
        /// Новый идентификатор карты, или null для сброса на автонумерацию
        /// </summary>
        [StringLength(50)]
        public string? Identifier { get; init; }
    }

    /// <summary>
    /// Информация о карте
    /// </summary>
    public sealed record MapInfoResponse
    {
        /// <summary>
        /// Идентификатор карты
        /// </summary>
        public required Guid MapId { get; init; }

        /// <summary>
        /// Наименование карты
        /// </summary>
        public required string Title { get; init; }
    }

    /// <summary>
    /// Запрос для обновления стоимости реализации карты
    /// </summary>
    public sealed record UpdateMapAdditionalCostRequest
    {
        /// <summary>
        /// Дополнительная стоимость реализации карты
        /// </summary>
        public decimal? AdditionalCost { get; init; }
    }

    /// <summary>
    /// Ответ со стоимостью реализации карты
    /// </summary>
    public sealed record GetMapAdditionalCostResponse
    {
        /// <summary>
        /// Дополнительная стоимость реализации карты
        /// </summary>
        public decimal? AdditionalCost { get; init; }
    }

    /// <summary>
    /// Запрос для получения наименований карт по её идентификаторам
    /// </summary>
    public sealed record GetMapTitlesRequest
    {
        /// <summary>
        /// Идентификаторы карт
        /// </summary>
        [Required]
        public required List<Guid> MapIds { get; init; }
    }

    /// <summary>
    /// Запрос для переназначения связей
    /// </summary>
    public sealed record RelinkReferencesRequest
    {
        /// <summary>
        /// Идентификаторы карт, на которые указывают связи
        /// </summary>
        [Required]
        public required List<Guid> ReferencedMapIds { get; init; }

        /// <summary>
        /// Новая ссылка для переопределения старой
        /// </summary>
        public Guid? NewReferencedMapId { get; init; }

        /// <summary>
        /// Убираем связи или переустанавливаем
        /// </summary>
        public bool IsRemoving { get; init; }
    }

    /// <summary>
    /// Ответ при успешном выполнении переназначения ссылок
    /// </summary>
    public sealed record RelinkReferencesResponse
    {
        /// <summary>
        /// Количество связей, которые были переназначены
        /// </summary>
        public required int RelinkedNodes { get; init; }
    }

    #endregion

    /// <summary>
    /// Создает новую диаграмму, с привязкой к данной диаграмме
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(CreateMapResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [Infrastructure.Auth.ActionFilters.ActionAccessByPermission("ModuleProcessMapFunctionsSpacesActionsCreateKey")]
    public async Task<IActionResult> CreateMap(
        [FromBody] CreateMapRequest request,
        CancellationToken cancellationToken)
    {
        // The service returns both the new map id and the id of its new branch. A null ParentMapId
        // is passed through unchanged. Title length (3–2000) and the byte range of Level (0–255)
        // are enforced by model binding before this call.
        var (mapId, branchId) = await _mapService.CreateNewMapAsync(
            request.Title,
            request.Notation,
            request.Level,
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id,
            User.ToShortUserDto()!,
            cancellationToken,
            request.NotationVariant,
            request.ParentMapId);

        // The response is 201 with both ids in the body and no Location header.
        return StatusCode(StatusCodes.Status201Created,
            new CreateMapResponse() { MapId = mapId, BranchId = branchId });
    }

    /// <summary>
    /// Удаляет карту вместе с вложенными картами
    /// </summary>
    /// <param name="withDescendants">
    /// Включая дочерние карты, иначе только текущая без дочерних в их прежние ветви
    /// </param>
    [HttpDelete("{mapId:guid}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Owner)]
    public async Task<IActionResult> DeleteMap(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        CancellationToken cancellationToken,
        [FromQuery] bool withDescendants = false)
    {
        // By default (withDescendants = false) only this map is deleted. Per the parameter doc,
        // its child maps stay and go back to their former branches. The result is the number of
        // affected rows.
        // Without descendants a missing map throws MapNotFoundException (404) instead.
        var userId = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id;
        var resultRows = 1;
        if (withDescendants)
            resultRows = (await _mapService.SoftDeleteMapWithDescendantsAsync(mapId, userId, cancellationToken)).Count;
        else
            await _mapService.SoftDeleteMapAsync(mapId, userId, cancellationToken);

        // Zero or fewer rows means nothing was deleted for this id. The endpoint still answers
        // 204, so repeating a delete looks the same to the client. Only the security audit records
        // the failure.
        if (resultRows <= 0)
        {
            // The user record is loaded only on this failure path, so the audit message can name
            // the caller's login and id.
            var user = await _usersService.GetUserByIdAsync(userId.ToString());

            var loggerArguments = new SecurityLogArguments<LoggableAction> {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = "Map",
                ResourceId = mapId.ToString(),
                Message = $"Удаление карты: карта не найдена в БД пользователем {user.UserName} ({user.Id})"
            };
            // This is logged through LogInfo with a Fail result. A successful delete writes no
            // audit entry here.
            await _securityAuditService.LogInfo(loggerArguments, cancellationToken);
        }
        return NoContent();
    }

    /// <summary>
    /// Переназначает указанные ссылки на карты на другие, или снимает их.
    /// </summary>
    [HttpPost("relink-references")]
    [ProducesResponseType(typeof(RelinkReferencesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> RelinkReferences(
        [FromBody] RelinkReferencesRequest request,
        CancellationToken cancellationToken)
    {
        // Returns the declared 400 ValidationProblemDetails, for example when ReferencedMapIds is
        // missing.
        if (!ModelState.IsValid)
        {
            return ValidationProblem(ModelState);
        }

        // When IsRemoving is true, null is sent as the target and NewReferencedMapId is ignored.
        // When IsRemoving is false and NewReferencedMapId is absent, null is sent as well. The
        // service receives the same null target in both cases.
        var relinkedCount = await _mapUsageService.RelinkAsync(
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User),
            request.ReferencedMapIds,
            request.IsRemoving ? null : request.NewReferencedMapId,
            cancellationToken);

        // The count is whatever the service reports. It can be zero when no references matched.
        return Ok(new RelinkReferencesResponse { RelinkedNodes = relinkedCount });
    }

    /// <summary>
    /// Обновляет заголовок карты БПМ
    /// </summary>
    /// <param name="mapId">Идентификатор карты</param>
    /// <param name="request">Запрос с новым заголовком</param>
    /// <param name="cancellationToken">Токен отмены</param>
    [HttpPatch("{mapId:guid}/title")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Editor)]
    public async Task<IActionResult> UpdateMapTitle(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        [FromBody] UpdateMapTitleRequest request,
        CancellationToken cancellationToken)
    {
        // Role is checked by the ResourceAccess filter before this runs. Title length is checked
        // by the request's annotations.
        await _mapMetadataService.UpdateMapTitleAsync(
            mapId,
            request.Title,
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id,
            cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Обновляет идентификатор карты БПМ (ручная нумерация)
    /// </summary>
    /// <param name="mapId">Идентификатор карты</param>
    /// <param name="request">Запрос с новым идентификатором</param>
    /// <param name="cancellationToken">Токен отмены</param>
    [HttpPatch("{mapId:guid}/identifier")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Editor)]
    public async Task<IActionResult> UpdateMapIdentifier(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        [FromBody] UpdateMapIdentifierRequest request,
        CancellationToken cancellationToken)
    {
        // A null Identifier is forwarded as is. Per the request contract, null switches the map
        // back to automatic numbering instead of setting a manual number.
        await _mapMetadataService.UpdateMapIdentifierAsync(
            mapId,
            request.Identifier,
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id,
            cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Изменяет уровень вложенности карты
    /// </summary>
    /// <param name="mapId">Идентификатор карты</param>
    /// <param name="request">Запрос с новым уровнем</param>
    /// <param name="cancellationToken">Токен отмены</param>
    [HttpPatch("{mapId:guid}/level")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Editor)]
    public async Task<IActionResult> UpdateMapLevel(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        [FromBody] UpdateMapLevelRequest request,
        CancellationToken cancellationToken)
    {
        // An out-of-range or missing Level ends here with 400, before the level is changed or
        // anything is audited.
        if (!ModelState.IsValid)
        {
            return ValidationProblem(ModelState);
        }

        // The service returns the level the map had before the change. It is needed only for the
        // audit message below.
        var previousLevel = await _mapMetadataService.ChangeMapLevelAsync(
            mapId,
            request.Level,
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User),
            cancellationToken);

        // The audit entry is written only after the change returns. If the service throws
        // (403/404/409/422 are declared), no Success entry is logged. Example message: a map moved
        // from level 2 to 3 logs "Изменён уровень карты: 2 → 3".
        await _securityAuditService.LogInfo(
            new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.ChangeLevel,
                ActionResult = AuditOperationResult.Success,
                Resource = "Map",
                ResourceId = mapId.ToString(),
                Message = $"Изменён уровень карты: {previousLevel} → {request.Level}",
            },
            cancellationToken);

        return NoContent();
    }

    #region Дополнительная стоимость реализации процесса

    /// <summary>
    /// Обновляет дополнительную стоимость реализации процесса БПМ
    /// </summary>
    /// <param name="mapId">Идентификатор карты</param>
    /// <param name="request">Запрос с новой стоимостью</param>
    /// <param name="cancellationToken">Токен отмены</param>
    [HttpPatch("{mapId:guid}/additional-cost")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Editor)]
    public async Task<IActionResult> UpdateMapAdditionalCost(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        [FromBody] UpdateMapAdditionalCostRequest request,
        CancellationToken cancellationToken)
    {
        // A null AdditionalCost is passed to the service unchanged. This endpoint does no range or
        // sign check on the decimal.
        await _mapMetadataService.UpdateMapAdditionalCostAsync(mapId, request.AdditionalCost, new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Получает дополнительную стоимость реализации процесса БПМ
    /// </summary>
    /// <param name="mapId">Идентификатор карты</param>
    /// <param name="cancellationToken">Токен отмены</param>
    [HttpGet("{mapId:guid}/additional-cost")]
    [ProducesResponseType(typeof(GetMapAdditionalCostResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Reader)]
    public async Task<IActionResult> GetMapAdditionalCost(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        // The cost can come back null, and it is returned in the body as null rather than as 404.
        var additionalCost = await _mapMetadataService.GetMapAdditionalCostAsync(mapId, cancellationToken);
        return Ok(new GetMapAdditionalCostResponse { AdditionalCost = additionalCost });
    }

    #endregion Дополнительная стоимость реализации процесса

    /// <summary>
    /// Восстанавливает карту из архива
    /// </summary>
    [HttpPut("{mapId:guid}/restore")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [Infrastructure.Auth.ActionFilters.ResourceAccess(
        Shared.Enums.AccessRuleResourceType.Map,
        Shared.Enums.AccessRole.Editor)]
    public async Task<IActionResult> RestoreMap(
        [FromRoute][WelveLia.Infrastructure.Auth.ActionFilters.ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        // Restore needs only the Executor role, while DeleteMap requires Owner. A caller who
        // cannot delete a map can still restore it.
        await _mapService.RestoreMapAsync(mapId, new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(User).Id, cancellationToken);

        return NoContent();
    }

}
