using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels;

namespace WelveLia.ApiControllers.ProcessModeling.Tree;

/// <summary>
/// API контроллер для работы с аналитическим и продуктовым деревом.
/// Предоставляет методы для получения упрощенного, полного и динамического дерева.
/// </summary>
[ApiController]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Tags("Tree API")]
[Route("api/v0/[controller]")]
public class TreeController : ControllerBase
{
    private readonly TreeQueryService _treeQueryService;
    private readonly ITreeMaterializerService _treeMaterializerService;

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="TreeController"/>.
    /// </summary>
    /// <param name="treeQueryService">Сервис для работы с деревом.</param>
    /// <param name="treeMaterializerService">Сервис материализации ключей дерева.</param>
    public TreeController(
        TreeQueryService treeQueryService,
        ITreeMaterializerService treeMaterializerService)
    {
        _treeQueryService = treeQueryService;
        _treeMaterializerService = treeMaterializerService;
    }

    /// <summary>
    /// Получить упрощенное дерево (id, name).
    /// </summary>
    /// <param name="treeType">Тип дерева (по умолчанию Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов дерева.</returns>
    [HttpGet("simple")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.SimpleTreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSimpleTree(
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        var result = await _treeQueryService.GetSimpleTreeAsync(treeType, new UserDto(User), ct);
        return Ok(result);
    }

    /// <summary>
    /// Получить упрощенное дерево (POST).
    /// </summary>
    /// <param name="request">Запрос с типом дерева.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов дерева.</returns>
    [HttpPost("simple")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeNodeSimpleViewModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSimpleTreePost(
        [FromBody] TreeSimpleRequest request,
        CancellationToken ct = default)
    {
        // Unlike the GET variant, this calls a different service method and declares a different
        // response type. TreeSimpleRequest.TreeType has no initializer, so an omitted field binds
        // to the enum's default value rather than to Analytic.
        var result = await _treeQueryService.GetTreeNodesSimpleAsync(new UserDto(User), request.TreeType, ct);
        return Ok(result);
    }

    /// <summary>
    /// Получить полное дерево с детьми и владельцами.
    /// </summary>
    /// <param name="treeType">Тип дерева (по умолчанию Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов дерева.</returns>
    [HttpGet("full")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.TreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetFullTree(
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        var result = await _treeQueryService.GetFullTreeAsync(treeType, new UserDto(User), ct);
        return Ok(result);
    }

    /// <summary>
    /// Динамическое дерево: фильтрация по статусу, владельцам, ветке, наличию родителя с поиском.
    /// </summary>
    /// <param name="request">Параметры запроса с фильтрами.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов дерева.</returns>
    [HttpPost("dynamic")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.TreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<TreeQueryService.TreeNodeDto>> GetDynamicTree(
        [FromBody] TreeDynamicRequest request,
        CancellationToken ct = default)
    {
        // Only these five filters go into the query parameters. The tree type is passed to the
        // service separately, so a filter added to TreeDynamicRequest has no effect until it is
        // copied here as well.
        var @params = new TreeQueryService.TreeQueryParams
        {
            Status = request.Status,
            ParentIds = request.ParentIds,
            FullBranch = request.FullBranch,
            Search = request.Search,
            WithParents = request.WithParents
        };

        // This action returns the collection directly rather than an IActionResult, so every
        // completed call answers 200 with the serialized result.
        var result = await _treeQueryService.GetDynamicTreeAsync(request.TreeType, @params, new UserDto(User), ct);
        return result;
    }

    /// <summary>
    /// Получить иерархическое дерево с вложенной структурой.
    /// Каждый узел содержит массив дочерних элементов.
    /// </summary>
    /// <param name="treeType">Тип дерева (по умолчанию Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция корневых узлов с вложенными дочерними.</returns>
    [HttpGet("hierarchical")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.MapTreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetHierarchicalTree(
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        var result = await _treeQueryService.GetHierarchicalTreeAsync(
            new UserDto(User), treeType, ct: ct);
        return Ok(result);
    }

    /// <summary>
    /// Получить подветку узла с детьми (все потомки выбранной карты).
    /// </summary>
    /// <param name="mapId">Идентификатор узла, из которого строим поддерево.</param>
    /// <param name="treeType">Тип дерева (по умолчанию Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов поддерева.</returns>
    [HttpGet("subtree/{mapId:guid}")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.TreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSubtree(
        Guid mapId,
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        // The service methods take the user, tree type and node id in differing orders, so each
        // call must follow its own signature.
        var result = await _treeQueryService.GetSubtreeAsync(new UserDto(User), treeType, mapId, ct: ct);
        return Ok(result);
    }

    /// <summary>
    /// Получить все ветки узла с родителями (цепочка предков от корня до выбранной карты).
    /// </summary>
    /// <param name="mapId">Идентификатор конечного узла.</param>
    /// <param name="treeType">Тип дерева (по умолчанию Analytic).</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Коллекция узлов-предков включая целевой.</returns>
    [HttpGet("ancestors/{mapId:guid}")]
    [ProducesResponseType(typeof(IReadOnlyCollection<TreeQueryService.TreeNodeDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAncestors(
        Guid mapId,
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        var result = await _treeQueryService.GetAncestorsAsync(new UserDto(User), treeType, mapId, ct);
        return Ok(result);
    }

    /// <summary>
    /// Перестроить материализованный ключ дерева.
    /// </summary>
    /// <param name="treeType">Тип дерева.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Результат операции.</returns>
    [HttpPost("materialize/rebuild")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<IActionResult> RebuildTree(
        [FromQuery] TreeType treeType = TreeType.Analytic,
        CancellationToken ct = default)
    {
        // Only Product has its own case. Any other value, including a tree type added later, falls
        // through to the analytic rebuild until it gets a case here.
        switch (treeType)
        {
            case TreeType.Product:
                await _treeMaterializerService.RebuildProductTreeAsync(ct);
                break;
            default:
                await _treeMaterializerService.RebuildAnalyticTreeAsync(ct);
                break;
        }
        
        // The rebuild is awaited inside the request, so the empty 200 is sent only after it
        // finishes. Cancelling the request passes the token to the rebuild.
        return Ok();
    }
}

/// <summary>
/// Запрос для динамической выборки аналитического дерева.
/// </summary>
public class TreeDynamicRequest
{
    /// <summary>
    /// Тип дерева.
    /// </summary>
    public TreeType TreeType { get; set; } = TreeType.Analytic;

    /// <summary>
    /// Фильтр по статусу согласования.
    /// </summary>
    public ApprovalState? Status { get; set; }

    /// <summary>
    /// Идентификаторы выбранных родителей (для включения их детей).
    /// </summary>
    public List<Guid>? ParentIds { get; set; }

    /// <summary>
    /// Добавить всех детей выбранных родителей.
    /// </summary>
    public bool FullBranch { get; set; }

    /// <summary>
    /// Поисковая строка по названию узла.
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    /// Вернуть всю цепочку ветки с родителями.
    /// </summary>
    public bool WithParents { get; set; }
}

/// <summary>
/// Запрос для получения упрощенного дерева.
/// </summary>
public class TreeSimpleRequest
{
    /// <summary>
    /// Тип дерева.
    /// </summary>
    public TreeType TreeType { get; set; }
}
