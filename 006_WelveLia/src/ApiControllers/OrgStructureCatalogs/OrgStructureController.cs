/*
 * Exposes the organisation structure as HTTP endpoints under api/v0/org-struct-catalogs, one route
 * per action name. Each action reads its input from the query or body and passes it to an injected
 * facade or service, then wraps the result in a 200 response. The class-level Authorize attribute
 * requires an authenticated caller for every action. Individual actions add a licence tier and,
 * for most of them, a view or edit permission key. A client typically creates one skeleton, reads
 * it back, toggles business roles, and browses the tree by loading root items, then children, then
 * searching or expanding to a chosen node.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Channels;
using FluentValidation;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.CookiePolicy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.TaskRecorder.Events;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Requests.DataSet.Create;
using WelveLia.Models.Requests.DataSet.Query;
using WelveLia.Models.Requests.DataSet.Update;
using WelveLia.Models.Requests.OrgStructure;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.SerializationTypes.Responses;

namespace WelveLia.ApiControllers.OrgStructureCatalogs;

/// <summary>
/// Организационная структура.
/// </summary>
/// <param name="orgStructureBusinessRolesService">Сервис ролей в оргструктуре.</param>
[Authorize]
[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
[Route("api/v0/org-struct-catalogs/[action]")]
[Tags("Organization Structure API")]
[ApiController]
public class OrgStructureController(
    IDataSetFacade dataSetFacade,
    IDataSetQueryFacade dataSetQueryFacade,
    IMapper mapper,
    IStringLocalizer<SharedResource> localizer,
    IOrgStructureService orgStructureService,
    IOhsRowMutationFacade rowMutationFacade,
    IOrgStructureTemplateService orgStructureTemplateService,
    IOrgStructureBusinessRolesService orgStructureBusinessRolesService,
    ChannelWriter<OhsUpdatedEvent> taskRecorderOhsWriter)
    : ControllerBase
{
    /// <summary>
    /// Метод возвращает список каталогов с типом "Структура подразделения".
    /// </summary>
    /// <returns>Список каталогов.</returns>
    [HttpGet]
    [ActionName("get-org-structure-catalogs")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(List<DataSetStructureDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetOrgStructureCatalogs(
        CancellationToken cToken)
    {
        // The facade receives the OrgStructure dataset type as a filter and a UserDto built from
        // the current claims principal, so the caller's identity travels with the query.
        List<DataSetStructureDto> catalogs =
            await dataSetQueryFacade
                .GetAllDatasetsAsync(DataSetType.OrgStructure, new UserDto(User), cToken);
        // The list is returned as-is, so a tenant with no matching catalogs gets a 200 with an
        // empty list rather than an error.
        return Ok(catalogs);
    }

    /// <summary>
    /// Возвращает шаблон структуры подразделения по выбранному типу.
    /// </summary>
    /// <param name="template">Тип шаблона.</param>
    /// <param name="isBusinessRolesEnabled">Включить поддержку бизнес-ролей.</param>
    [HttpGet]
    [ActionName("get-template")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(OrgStructTemplateDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public IActionResult GetTemplate(
        [FromQuery] OrgStructureTemplate template,
        [FromQuery] bool isBusinessRolesEnabled = false)
    {
        // This is the only synchronous action. When isBusinessRolesEnabled is missing from the
        // query string, it binds to false, so the template is built without business-role support
        // unless the client asks for it.
        var dto = orgStructureTemplateService.BuildTemplate(template, isBusinessRolesEnabled);
        return Ok(dto);
    }

    /// <summary>
    /// Роли владельцев бизнес-процессов на узле организационной структуры.
    /// </summary>
    [HttpPost]
    [ActionName("get-business-roles-for-node")]
    [BaseLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(List<BusinessRoleAssignmentDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetBusinessRolesForNode(
        [FromBody] GetBusinessRolesForNodeRequest request,
        CancellationToken cToken)
    {
        // When validation fails, the whole ModelState dictionary is returned as the 400 body,
        // keyed by field name. The children endpoint, by contrast, flattens its errors into a
        // plain list of messages.
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // Both the dataset id and the set of node keys from the body are needed to locate the node
        // whose process-owner roles are returned.
        var roles = await orgStructureBusinessRolesService.GetRolesForNodeAsync(
            request.NodeDatasetId,
            request.NodeKeys,
            cToken);
        return Ok(roles);
    }

    /// <summary>
    /// Метод создает организационную структуру.
    /// </summary>
    /// <param name="request">Запрос на создание организационной структуры.</param>
    /// <param name="cancellationToken">Токен отмены запроса.</param>
    /// <returns>Ответ с результатом создания организационной структуры.</returns>
    [HttpPost]
    [ActionName("create-skeleton")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(CreateOrgStructureSkeletonResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(IEnumerable<string>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> CreateSkeleton(
        [FromBody] CreateSkeletonRequest request,
        CancellationToken cancellationToken)
    {
        // Only one organisation structure may exist. If the service already finds a structure with
        // its dataset, creation stops here before anything is written.
        if (await orgStructureService.GetOrgStructureWithDataSetAsync(cancellationToken) is not null)
        {
            // The refusal is a list holding one localized string, which matches the
            // IEnumerable<string> type declared for 400 on this action.
            return BadRequest(new List<string> { localizer["parent_struct_exist"] });
        }

        // Mapster converts the request into CreateSkeletonDto. Only the Id of a UserDto built from
        // the current principal is passed on to record who created the skeleton.
        await dataSetFacade.CreateSkeletonAsync(
            mapper.Map<CreateSkeletonDto>(request), new UserDto(User).Id, cancellationToken);

        // After creation, the skeleton is read back through the query facade instead of being
        // built from the request. The response therefore shows what was actually stored and has
        // the same shape as get-org-structure-skeleton.
        var response = await dataSetQueryFacade.GetOrgStructureSkeletonAsync(cancellationToken);
        return Ok(response);
    }

    /// <summary>
    /// Метод получает организационную структуру.
    /// </summary>
    /// <returns>Организационная структура.</returns>
    [HttpGet]
    [ActionName("get-org-structure-skeleton")]
    [BaseLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(OrgStructureDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetOrgStructureSkeleton(
        CancellationToken cToken)
    {
        // Takes no parameters; the query facade locates the single organisation structure on its
        // own, the same way create-skeleton reads it back after writing.
        var response = await dataSetQueryFacade.GetOrgStructureSkeletonAsync(cToken);
        return Ok(response);
    }

    /// <summary>
    /// Получить датасеты и связи орг.структуры.
    /// </summary>
    [HttpGet]
    [ActionName("get-org-structure-datasets-and-relations")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(OrgStructRelationsAndDatasetsResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetOrgStructureDatasetsAndRelations(
        CancellationToken cToken)
    {
        // Unlike the skeleton endpoints, this one carries only the licence attribute and no
        // permission key, so any authenticated, licensed user can read the datasets and relations.
        var response = await dataSetQueryFacade.GetOrgStructureDatasetsAndRelations(cToken);
        return Ok(response);
    }

    /// <summary>
    /// Включить или отключить поддержку бизнес-ролей.
    /// </summary>
    /// <param name="request">Запрос.</param>
    /// <param name="cToken">Токен отмены.</param>
    [HttpPatch]
    [ActionName("set-business-roles-enabled")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> SetBusinessRolesEnabled(
        [FromBody] SetBusinessRolesEnabledRequest request,
        CancellationToken cToken)
    {
        // Only the IsEnabled flag from the body is used. The call returns nothing, so success is
        // an empty 200 and any failure propagates out of the action.
        await orgStructureService.SetBusinessRolesEnabledAsync(request.IsEnabled, cToken);
        return Ok();
    }

    /// <summary>
    /// Удалить организационную структуру.
    /// </summary>
    /// <param name="cToken">Токен для отмены операции.</param>
    /// <returns>OK.</returns>
    [HttpDelete]
    [ActionName("delete-org-structure-skeleton")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> DeleteOrgStructureSkeleton(
        CancellationToken cToken)
    {
        // Deletion goes through the row-mutation facade, not the dataset facade used for creation.
        // After it succeeds, create-skeleton can run again because the existence check no longer
        // finds a structure.
        await rowMutationFacade.DeleteOrgStructSkeletonAsync(cToken);

        return Ok();
    }

    /// <summary>
    /// Метод получает информацию для отображения дерева организационной структуры - корневые элементы.
    /// </summary>
    /// <returns>Объекты дерева.</returns>
    [HttpGet]
    [ActionName("get-root-data")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(DataSetTreeItemDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetRootTreeData(
        CancellationToken cancellationToken)
    {
        // This is the entry point for tree browsing. The root items returned here give the client
        // the keys it later sends to get-children-data and expand-tree-to-depth.
        var treeItems = await dataSetQueryFacade.GetOrgStructureRootTreeDataAsync(cancellationToken);
        return Ok(treeItems);
    }

    /// <summary>
    /// Метод получает информацию для отображения дерева организационной структуры - дочерние элементы.
    /// </summary>
    /// <param name="request"> Запрос данных для загрузки объектов дерева.</param>
    /// <param name="cancellationToken">Отмена токена.</param>
    /// <returns>Объекты дерева.</returns>
    [HttpGet]
    [ActionName("get-children-data")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(DataSetTreeItemDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> GetTreeLeaf(
        [FromQuery] GetChildDataRequest request,
        CancellationToken cancellationToken)
    {
        // This action turns validation errors into a flat list of message strings. That list
        // matches the shape create-skeleton uses for its 400 response.
        if (!ModelState.IsValid)
        {
            // Every error from every field is collected into one list, so two invalid fields with
            // one error each produce a list of two strings.
            var errors = ModelState.Values
                .SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage)
                .ToList();

            // Field names are dropped at this point, so the client receives only the message
            // texts.
            return BadRequest(errors);
        }

        // The query-bound request is mapped to the application-layer DTO before it reaches the
        // facade, so the facade never depends on the web request model.
        var requestDto = mapper.Map<GetChildDataRequestDto>(request);
        // Returns the child items under the node described by the request. The client calls this
        // repeatedly, one level per expansion.
        var dataSetTreeItemDtos =
            await dataSetQueryFacade.GetOrgStructureTreeLeafAsync(requestDto, cancellationToken);
        return Ok(dataSetTreeItemDtos);
    }

    /// <summary>
    /// Поиск данных по фрагменту текста.
    /// </summary>
    /// <param name="searchDataRequestDto">Запрос для получения данных.</param>
    /// <param name="cancellationToken">Токен отмены запроса.</param>
    /// <returns>Элементы для поиска.</returns>
    [HttpGet]
    [ActionName("search-dataset-data")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(IEnumerable<SearchDataResponseDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status499ClientClosedRequest)]
    public async Task<IActionResult> FindData(
        [FromQuery] SearchDataRequestDto searchDataRequestDto,
        CancellationToken cancellationToken)
    {
        // This is the only action that catches exceptions itself, converting them into status
        // codes instead of letting them propagate.
        try
        {
            // The search text and any other criteria are bound from the query string straight into
            // SearchDataRequestDto, with no mapping step in between.
            var searchData = await dataSetQueryFacade.SearchData(searchDataRequestDto, cancellationToken);

            return Ok(searchData);
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException also covers TaskCanceledException. When the client aborts
            // the request and the token is cancelled, the response is 499 with a fixed message
            // instead of 500. This catch must stay before the general one, or cancellations would
            // be reported as server errors.
            return StatusCode(StatusCodes.Status499ClientClosedRequest, "Клиент отменил запрос.");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a 500 whose body is the exception message text.
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }
    }

    /// <summary>
    /// Метод получает информацию для отображения дерева организационной структуры до выбранного объекта.
    /// </summary>
    [HttpPost]
    [ActionName("expand-tree-to-depth")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(DataSetTreeItemDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ExpandTreeToDepth(
        [FromBody] ExpandTreeToDepthRequest searchDataRequestDto,
        CancellationToken cancellationToken)
    {
        // The body describes the selected object, and the facade returns the tree expanded down to
        // it. This lets a search hit be shown in place without calling get-children-data once per
        // level.
        var dataSetTreeItemDtos = await dataSetQueryFacade.ExpandTreeToDepth(searchDataRequestDto, cancellationToken);

        return Ok(dataSetTreeItemDtos);
    }
}
