/*
 * Exposes catalog and data-set operations as HTTP endpoints under api/v0/catalogs. Each action
 * turns the request into arguments for one collaborator: IDataSetQueryFacade for reads,
 * IDataSetFacade for creating, updating and validating data sets, IOhsRowMutationFacade for row
 * updates and deletes, IDataSetImportService for file imports, and object-source services injected
 * per action. The caller's identity goes to them as a UserDto built from the request's
 * ClaimsPrincipal. Row updates also push an OhsUpdatedEvent into a channel whose reader lives
 * outside this controller. Multipart import actions use the first uploaded file and optional JSON
 * form fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.TaskRecorder.Events;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Requests.DataSet;
using WelveLia.Models.Requests.DataSet.Create;
using WelveLia.Models.Requests.DataSet.Delete;
using WelveLia.Models.Requests.DataSet.Query;
using WelveLia.Models.Requests.DataSet.Update;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Directory;
using WelveLia.ViewModels.Paginator;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Threading.Channels;
using MapsterMapper;
using WelveLia.Application.DTOs.DataSets.ObjectSource;

namespace WelveLia.ApiControllers.Catalogs
{
    /// <summary>
    /// The route template api/v0/catalogs/[action] replaces [action] with each ActionName, so
    /// get-catalogs is served at api/v0/catalogs/get-catalogs. The class-level Authorize applies to
    /// every action, and the 401 and 403 response types declared here appear in every action's API
    /// description. ApiController makes complex parameters without a source attribute bind from the
    /// body and simple ones from the query string, and several check-* actions below rely on that.
    /// </summary>
    [ApiController]
    [Authorize]
    [BaseLicensedResource]
    [Tags("Catalogs API")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [Route("api/v0/catalogs/[action]")]
    public class CatalogsApiController : ControllerBase
    {
        /// <summary>
        /// Used here to create, update and delete data sets, to add rows, and for the uniqueness,
        /// reference-key and cycle checks.
        /// </summary>
        private IDataSetFacade _dataSetFacade;
        /// <summary>
        /// Handles row updates and deletions, including deletes by composite key. Adding rows goes
        /// through _dataSetFacade instead.
        /// </summary>
        private IOhsRowMutationFacade _ohsRowMutationFacade;
        /// <summary>
        /// Serves every read in this controller: data-set lists and structures, tags, row data,
        /// record dependencies, related org-structure data and tree levels. Tag edits also go
        /// through it.
        /// </summary>
        private IDataSetQueryFacade _dataSetQueryFacade;

        private IMapper _mapper;
        private IStringLocalizer<SharedResource> _localizer;
        /// <summary>
        /// Backs every file-import endpoint, from the multi-data-set preview through error
        /// checking, row listing and the final upload.
        /// </summary>
        private IDataSetImportService _dataSetImportService;
        private readonly ILogger<CatalogsApiController> _logger;
        /// <summary>
        /// Each successful UpdateRows call writes one OhsUpdatedEvent here. Nothing in this
        /// controller reads from the channel.
        /// </summary>
        private readonly ChannelWriter<OhsUpdatedEvent> _taskRecorderOhsWriter;

        /// <summary>
        /// Paging bounds for object-repository-rows. A page size of zero or less becomes 50, and a
        /// larger one is capped at 200.
        /// </summary>
        private const int DefaultRepositoryPageSize = 50;
        private const int MaxRepositoryPageSize = 200;
        /// <summary>
        /// Bounds for object-repository-search. A limitPerSource of zero or less becomes 5, and
        /// anything above 50 is cut to 50.
        /// </summary>
        private const int DefaultRepositorySearchLimit = 5;
        private const int MaxRepositorySearchLimit = 50;

        /// <summary>
        /// Only the logger and the event writer are null-checked. The other dependencies are stored
        /// as given, so a null one fails only when an action first uses it.
        /// </summary>
        public CatalogsApiController(
            ILogger<CatalogsApiController> logger,
            IDataSetFacade dataSetFacade,
            IOhsRowMutationFacade rowMutationFacade,
            IDataSetQueryFacade dataSetQueryFacade,
            IMapper mapper, IStringLocalizer<SharedResource> localizer,
            IDataSetImportService dataSetImportService,
            ChannelWriter<OhsUpdatedEvent> taskRecorderOhsWriter)
        {
            _dataSetFacade = dataSetFacade;
            _ohsRowMutationFacade = rowMutationFacade;
            _dataSetQueryFacade = dataSetQueryFacade;
            _mapper = mapper;
            _localizer = localizer;
            _dataSetImportService = dataSetImportService;

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _taskRecorderOhsWriter = taskRecorderOhsWriter
                                     ?? throw new ArgumentNullException(nameof(taskRecorderOhsWriter));
        }

        [HttpGet]
        [ActionName("get-catalogs")]
        [BaseLicensedResource]
        [ActionAccessByPermission("ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey")]
        [ProducesResponseType(typeof(List<DataSetStructureDto>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetCatalogs(
            CancellationToken cToken)
        {
            // The data-set type is fixed to Catalog, so this lists only catalogs. The UserDto is
            // built from the request's ClaimsPrincipal.
            List<DataSetStructureDto> responseModel = await _dataSetQueryFacade.GetAllDatasetsAsync(DataSetType.Catalog, new UserDto(User), cToken);
            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("create-catalog")]
        [ProLicensedResource]
        [ActionAccessByPermission("ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        public async Task<IActionResult> CreateCatalog(
            [FromBody] DataSetCreateModelRequest model,
            CancellationToken cToken = default)
        {
            // The request model is mapped to the DTO the facade expects. The creation call then
            // fixes the type to Catalog and passes only the caller's id from the UserDto.
            var modelDto = _mapper.Map<DataSetCreateModelDto>(model);
            {
                var recordId = await _dataSetFacade.CreateDataSetAsync(
                    modelDto,
                    DataSetType.Catalog,
                    new UserDto(User).Id,
                    cToken);
                // The new record id is not placed in the response; callers get an empty 200.
                return Ok();
            }
        }

        [HttpPost]
        [ActionName("create-catalog-with-relation")]
        [ProLicensedResource]
        [ActionAccessByPermission("ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        public async Task<IActionResult> CreateCatalogWithRelation(
            [FromBody] DataSetCreateModelRequest model,
            CancellationToken cToken = default)
        {
            // Uses the same mapping as create-catalog, but CreateDataSetWithRelationAsync takes no
            // DataSetType argument. The created id is likewise left out of the empty 200 response.
            var modelDto = _mapper.Map<DataSetCreateModelDto>(model);
            {
                var datasetId = await _dataSetFacade.CreateDataSetWithRelationAsync(
                    modelDto,
                    new UserDto(User).Id,
                    cToken);
                return Ok();
            }
        }

        [HttpPut]
        [ActionName("update-catalog")]
        [ProLicensedResource]
        [ResourceAccess(AccessRuleResourceType.Catalogs, AccessRole.Editor)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> UpdateCatalog(
            [FromBody] DataSetUpdateModelRequest model,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken = default)
        {
            // Invalid model state returns the validation errors as a 400 before any mapping or
            // facade call.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var modelDto = _mapper.Map<DataSetUpdateModelDto>(model);
            // Unlike create-catalog, the data-set type comes from the query string and is passed
            // through as given. This endpoint therefore updates whatever type the caller names.
            await _dataSetFacade.UpdateDataSetAsync(modelDto, dataSetType, cToken);
            // The success text is looked up by localizer key, so its wording depends on the
            // localizer's current culture.
            return Ok(new SuccessResponse(_localizer["DataSetUpdated"].ToString()));
        }

        [HttpDelete("{id}")]
        [ActionName("delete-catalog")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ResourceAccess(AccessRuleResourceType.Catalogs, AccessRole.Editor)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> DeleteCatalog(
            [FromRoute][ResourceId] Guid id,
            CancellationToken cToken)
        {
            // The route is api/v0/catalogs/delete-catalog/{id}. An id equal to Guid.Empty is
            // answered with 400 and never reaches the facade.
            if (id == Guid.Empty)
            {
                return BadRequest(_localizer["InvalidDataSetId"]);
            }

            try
            {
                // Deletion is always requested with type Catalog, whatever kind of data set the id
                // refers to.
                await _dataSetFacade.DeleteDataSetAsync(id, DataSetType.Catalog, cToken);
                return Ok(new SuccessResponse(_localizer["DataSetDeleted"].ToString(), id));
            }
            catch (WelveLia.Common.Extensions.DataSetInUseException ex)
            {
                // A data set still in use maps to 409 with the exception's message. Any other
                // exception leaves the action unchanged.
                return Conflict(new ErrorResponse(ex.Message));
            }
        }

        [HttpGet("{id}")]
        [ActionName("get-catalog")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetStructureDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetCatalog(
            Guid id,
            CancellationToken cToken)
        {
            // The id binds from the path segment after get-catalog. The facade receives it
            // together with the caller's UserDto and returns a structure that is passed on as is.
            var responseModel = await _dataSetQueryFacade.GetDatasetStructureAsync(id, new UserDto(User), cToken);
            return Ok(responseModel);
        }

        [HttpGet]
        [ActionName("tags")]
        [ActionAccessByPermission("ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey")]
        [ProducesResponseType(typeof(DataSetTagDto[]), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> GetTags(CancellationToken cToken)
        {
            // GET and POST share the tags action name, so both live at api/v0/catalogs/tags and
            // only the HTTP verb selects between listing and editing.
            var responseModel = await _dataSetQueryFacade.GetTagsAsync(cToken);
            return Ok(responseModel);
        }

        [HttpPost]
        [ProLicensedResource]
        [ActionName("tags")]
        [ActionAccessByPermission("ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> CreateOrUpdateTag([FromBody] TagsModelRequest tagsRequest, CancellationToken cToken)
        {
            // Removals, new tag names and renames are sent in one facade call. Each rename item is
            // projected into a TagDto holding its id and new name. The endpoint answers with an
            // empty 200.
            await _dataSetQueryFacade.CreateOrUpdateTagsAsync(
                tagsRequest.RemoveTagIds,
                tagsRequest.TagNamesForAdd,
                tagsRequest.TagsForUpdate.Select(x => new TagDto(x.Id, x.Name)).ToList(),
                cToken
            );
            return Ok();
        }

        [HttpGet]
        [ProLicensedResource]
        [ActionName("check-unique-table-name")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> CheckUniqueName(string name, CancellationToken cToken)
        {
            // The facade reports whether a data set with this name exists, so the result is
            // negated and true means the name is free. For example, a name already in use yields
            // false.
            var isDatasetExist = await _dataSetQueryFacade.IsDataSetExistByNameAsync(name, cToken);
            return Ok(!isDatasetExist);
        }

        [HttpPost]
        [ActionName("add-rows")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
        public async Task<IActionResult> AddRows(
            [FromBody] AddRowsRequest model,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken)
        {
            // Invalid input is logged as a warning first, then the field errors go back as a 400.
            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Неверная модель при добавлении строк в DataSet.");
                return BadRequest(ModelState);
            }
            {
                // Rows are added through _dataSetFacade, unlike updates and deletes, which go
                // through the row-mutation facade. The data-set type comes from the query string.
                await _dataSetFacade.AddRowsAsync(model.DataSetId, model.RowsData, dataSetType, cToken);
                return Ok(new SuccessResponse(_localizer["RowsAddedSuccessfully"].ToString()));
            }
        }

        [HttpPut]
        [ActionName("update-rows")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
        public async Task<IActionResult> UpdateRows(
            [FromBody] UpdateRowsRequest model,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken)
        {
            // Invalid input is logged and returned as a 400. In that case no update runs and no
            // event is written.
            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Неверная модель при обновлении строк в DataSet.");
                return BadRequest(ModelState);
            }
            {
                // The update runs first. If it throws, the method exits before the event is
                // written, so the channel only sees updates that completed.
                await _ohsRowMutationFacade.UpdateRowsAsync(model.DataSetId, model.RowsData, dataSetType, model.OldPrimaryKeys, cToken);
                // The event reuses the request's RowsData and OldPrimaryKeys, so whoever reads the
                // channel sees both the new values and the keys the rows had before.
                // CancellationToken.None keeps a client disconnect from cancelling the enqueue
                // after the rows have already changed. WriteAsync waits only when the channel has
                // no room.
                await _taskRecorderOhsWriter.WriteAsync(
                    new OhsUpdatedEvent { DatasetId = model.DataSetId, RowsData = model.RowsData, OldPrimaryKeys = model.OldPrimaryKeys },
                    CancellationToken.None);
                return Ok(new SuccessResponse(_localizer["RowsUpdatedSuccessfully"].ToString()));
            }
        }

        [HttpDelete]
        [ActionName("delete-rows")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> DeleteRows(
            [FromBody] DataSetDeleteRowsRequest model,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken)
        {
            // Same validation-and-log pattern as add-rows and update-rows.
            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Неверная модель при удалении строк из DataSet.");
                return BadRequest(ModelState);
            }
            {
                // The record ids arrive in the DELETE request body, while the data-set type comes
                // from the query string.
                await _ohsRowMutationFacade.DeleteRowsAsync(model.DataSetId, model.RecordIds, dataSetType, cToken);
                return Ok(new SuccessResponse(_localizer["RowsDeletedSuccessfully"].ToString()));
            }
        }

        [HttpDelete]
        [ActionName("delete-all-rows")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> DeleteAllRows(
            [FromQuery] Guid dataSetId,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken)
        {
            // dataSetId and dataSetType are simple query values, so validation here covers only
            // their binding.
            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Неверная модель при удалении строк из DataSet.");
                return BadRequest(ModelState);
            }
            {
                // Removes every row of the named data set. No row list is needed, only the id and
                // type.
                await _ohsRowMutationFacade.DeleteAllRowsAsync(dataSetId, dataSetType, cToken);
                return Ok(new SuccessResponse(_localizer["RowsDeletedSuccessfully"].ToString()));
            }
        }

        [HttpDelete]
        [ActionName("delete-composite-pk-rows")]
        [ProLicensedResource]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> DeleteCompositePkRows(
            [FromBody] DataSetDeleteCompositePkRowsRequest model,
            CancellationToken cToken)
        {
            {
                // Takes no DataSetType parameter. The record ids from the body go to the
                // composite-key delete as given.
                await _ohsRowMutationFacade
                    .DeleteCompositePkRowsAsync(model.DataSetId, model.RecordIds, cToken);
                return Ok(new SuccessResponse(
                    _localizer["RowsDeletedSuccessfully"].ToString()));
            }
        }

        /// <summary>
        /// The action name contains {id}, so after [action] substitution the route is
        /// api/v0/catalogs/{id}/get-data and id binds from the path. The properties of
        /// DataSetDataRequestDto bind from the query string.
        /// </summary>
        [HttpGet]
        [ActionName("{id}/get-data")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetDataResponseDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetData(
            [FromRoute] Guid id,
            [FromQuery] DataSetDataRequestDto request,
            CancellationToken cToken)
        {
            var responseDtoData = await _dataSetQueryFacade.GetDataAsync(id, request, new UserDto(User), cToken);
            return Ok(responseDtoData);
        }

        [HttpPost]
        [ActionName("{id}/get-data-with-pinned-rows")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetDataResponseDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetDataWithPinnedRows(
            [FromRoute] Guid id,
            [FromBody] CatalogDataWithPinnedRowsRequestDto request,
            CancellationToken cToken)
        {
            // This is the POST counterpart at api/v0/catalogs/{id}/get-data-with-pinned-rows. Its
            // request object comes from the body instead of the query string and goes to the
            // pinned-rows query together with the caller's UserDto.
            var responseDtoData = await _dataSetQueryFacade.GetCatalogDataWithPinnedRowsAsync(id, request, new UserDto(User), cToken);
            return Ok(responseDtoData);
        }

        /// <summary>
        /// All three route values come from the action name. catalogType binds to the DataSetType
        /// enum, and catalogId must look like a Guid because of the :guid constraint, otherwise
        /// this route does not match at all. recordId stays a string and is passed on unparsed.
        /// </summary>
        [HttpGet]
        [ActionName("{catalogType}/{catalogId:guid}/records/{recordId}/dependencies")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetRecordDependencyDto[]), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async ValueTask<IActionResult> GetRowDependencies(
            [FromRoute] Guid catalogId,
            [FromRoute] DataSetType catalogType,
            [FromRoute] string recordId,
            CancellationToken cancellationToken)
        {
            var model = await _dataSetQueryFacade.GetRecordDependenciesAsync(catalogId, recordId, catalogType, cancellationToken);
            return Ok(model);
        }

        [HttpGet]
        [ActionName("{catalogType}/{catalogId:guid}/records/{recordId}/related-org-struct")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetRelatedOrgStructDto[]), StatusCodes.Status200OK)]
        public async ValueTask<IActionResult> GetRelatedOrgStructData(
            [FromRoute] Guid catalogId,
            [FromRoute] DataSetType catalogType,
            [FromRoute] string recordId,
            CancellationToken cancellationToken)
        {
            // Same route shape and arguments as the dependencies endpoint, but this one asks the
            // query facade for related org-structure data.
            var model = await _dataSetQueryFacade.GetRelatedOrgStructDataAsync(catalogId, recordId, catalogType, cancellationToken);
            return Ok(model);
        }

        [HttpPost]
        [ActionName("related-org-struct-by-composite-key")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetRelatedOrgStructDto[]), StatusCodes.Status200OK)]
        public async ValueTask<IActionResult> GetRelatedOrgStructDataByCompositeKey(
            [FromBody] DataSetRelatedOrgStructByCompositeKeyRequest model,
            CancellationToken cancellationToken)
        {
            // This body-based variant identifies the record by a composite key instead of a single
            // recordId. Invalid model state returns the errors as a 400.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var responseDtoData = await _dataSetQueryFacade.GetRelatedOrgStructDataByCompositeKeyAsync(
                    model.DataSetId,
                    model.CompositeKey,
                    cancellationToken);

            return Ok(responseDtoData);
        }

        [HttpPost]
        [ActionName("check-is-unique-value")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<IActionResult> CheckIsUniqueValue(
            [FromBody] CheckUniqueDataSetValueRequest valueRequest,
            [FromQuery] DataSetType dataSetType,
            CancellationToken cToken)
        {
            // The request is mapped to CheckUniqueDataSetValueDto and checked against the data-set
            // type from the query string. The facade's boolean is returned unchanged.
            var dataSetToCreateDto = _mapper.Map<CheckUniqueDataSetValueDto>(valueRequest);
            var responseModel = await _dataSetFacade.CheckDataSetIsUniqueValue(dataSetToCreateDto, dataSetType, cToken);
            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("check-is-unique-composite-primary-key-value")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<IActionResult> CheckIsUniqueCompositePrimaryKeyValue(
            CheckIsUniqueCompositePrimaryKeyValueRequest request,
            CancellationToken cToken)
        {
            // The request has no FromBody attribute, but ApiController infers body binding for
            // this complex type. No DataSetType is passed, unlike check-is-unique-value.
            var dto = _mapper.Map<CheckIsUniqueCompositePrimaryKeyValueDto>(request);
            var isUnique = await _dataSetFacade.CheckIsUniqueCompositePrimaryKeyValue(dto, cToken);
            return Ok(isUnique);
        }

        [HttpPost]
        [ActionName("check-reference-key-value-exist")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<IActionResult> CheckReferenceKeyValueExist(
            CheckReferenceKeyValueExistRequest request,
            CancellationToken cToken)
        {
            // Same pattern as the other checks: map the request, ask the facade, and return its
            // boolean as the response body.
            var dto = _mapper.Map<CheckReferenceKeyValueExistDto>(request);
            var isExist = await _dataSetFacade.CheckReferenceKeyValueExist(dto, cToken);
            return Ok(isExist);
        }

        [HttpPost]
        [ActionName("check-reference-composite-fk-value")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<IActionResult> CheckReferenceCompositeForeignKeyValueExist(
            CheckReferenceCompositeForeignKeyValueExistRequest valueExistRequest,
            CancellationToken cToken)
        {
            // The composite foreign-key variant maps to its own DTO and returns the facade's
            // boolean unchanged.
            var dto = _mapper.Map<CheckReferenceCompositeForeignKeyValueExistDto>(valueExistRequest);
            var isUnique = await _dataSetFacade.CheckReferenceCompositeForeignKeyValueExist(dto, cToken);
            return Ok(isUnique);
        }

        [HttpPost]
        [ActionName("check-cycle-relation")]
        [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
        public async Task<IActionResult> CheckCycleRelation(
            CheckCycleRelationRequest request,
            CancellationToken cToken)
        {
            // The request fields go straight to the facade without mapping. Here DataSetType
            // travels inside the request body rather than in the query string.
            var result = await _dataSetFacade.CheckCycleRelation(
                request.FieldId,
                request.Value,
                request.CurrentRowId,
                request.DataSetType,
                cToken);

            return Ok(result);
        }

        [HttpGet]
        [ActionName("get-catalog-tree-data")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetTreeItemDto), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetRootTreeData(
            [FromQuery] Guid dataSetId,
            CancellationToken cancellationToken)
        {
            // Returns the root level of the tree for the data set named in the query string. Lower
            // levels are fetched through get-catalog-tree-children-data.
            var responseModel = await _dataSetQueryFacade.GetCatalogRootTreeDataAsync(dataSetId, cancellationToken);
            return Ok(responseModel);
        }

        [HttpGet]
        [ActionName("get-catalog-tree-children-data")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(DataSetTreeItemDto), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public async Task<IActionResult> GetTreeLeaf([FromQuery] GetChildDataRequest request, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                // Validation errors are flattened into a plain list of message strings, so this
                // endpoint's 400 carries no field names, unlike the ModelState objects returned
                // elsewhere.
                var errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList();
                return BadRequest(errors);
            }

            // The request is mapped to its DTO only after validation has passed.
            var model = _mapper.Map<GetChildDataRequestDto>(request);
            var responseModel = await _dataSetQueryFacade.GetCatalogTreeLeafAsync(model, cancellationToken);

            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("import-datasets-from-file-preview")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(Dictionary<Guid, DataSetImportMetric>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> ImportDataSetsFromFilePreview(
            DataSourceType datasourceTypeId,
            bool isOrgStructImport,
            CancellationToken cToken)
        {
            // Reading Request.Form parses the multipart body. Only the first uploaded file is used
            // and any further files are ignored. datasourceTypeId and isOrgStructImport bind from
            // the query string.
            var formFile = Request.Form.Files.FirstOrDefault();

            if (formFile == null)
            {
                return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
            }

            // Проверяем, есть ли дополнительные данные в Form (например, настройки сравнения)
            DataSetExcelComparison[]? dataSetExcelComparisons = null;
            if (Request.Form.ContainsKey("dataSetExcelComparisons"))
            {
                // Десериализуем дополнительные данные из Form
                var dataSetExcelComparisonsJson = Request.Form["dataSetExcelComparisons"].ToString();
                // This field is parsed with default JsonSerializer options, which match property
                // names case-sensitively, unlike the camelCase, case-insensitive options used by
                // the later actions. Malformed JSON throws a JsonException out of the action.
                dataSetExcelComparisons = JsonSerializer.Deserialize<DataSetExcelComparison[]>(dataSetExcelComparisonsJson);
            }

            // The comparisons go last and stay null when the form field is absent.
            var responseModel = await _dataSetImportService.ImportDataSetsFromFile(
                formFile, datasourceTypeId, isOrgStructImport, new UserDto(User), cToken, dataSetExcelComparisons);
            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("check-org-structure-data-for-errors")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(DataSetImportMetricWithDependenciesFlag), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> CheckOrgStructureDataForErrors(
            [FromBody] List<FileTableSpecification> fileDataSetsTablesData,
            [FromQuery][Required] string fileName,
            [FromQuery] bool isNeedRemoveData,
            CancellationToken cToken)
        {
            // No file is uploaded here. The table data arrives as JSON in the body, and the
            // required file name comes from the query string, so the service works from the name
            // plus the posted tables.
            var responseModel = await _dataSetImportService.CheckOrgStructureDataForErrors(
                fileName,
                fileDataSetsTablesData,
                new UserDto(User),
                isNeedRemoveData,
                cToken);
            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("upload-datasets-data")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> UploadDataSetsData(
            [FromBody] WelveLia.InputModels.Datasets.UploadDataSetsDataRequest request,
            CancellationToken cancellationToken)
        {
            // A missing, empty or whitespace-only file name gets the same FileIsNotFound message
            // used when no file is uploaded.
            if (string.IsNullOrWhiteSpace(request.FileName))
            {
                return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
            }

            // The file name, the ids of data sets to skip and the data-set type are passed on as
            // given, and success is an empty 200.
            await _dataSetImportService.UploadDataSetsData(
                request.FileName,
                request.DataSetsIdToSkipImport,
                request.DataSetsType,
                cancellationToken);

            return Ok();
        }

        [HttpPost]
        [ActionName("import-dataset-from-file-preview")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> ImportDataSetFromFilePreview(
            CancellationToken cToken)
        {
            var formFile = Request.Form.Files.FirstOrDefault();

            if (formFile == null)
            {
                return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
            }

            // The endpoint starts from a default request, so the import still runs with default
            // settings when the datasetPreviewImportRequest form field is absent.
            var datasetPreviewImportRequest = new InputModels.Datasets.DatasetPreviewImportRequest();
            if (Request.Form.ContainsKey("datasetPreviewImportRequest"))
            {
                var datasetPreviewImportRequestJson = Request.Form["datasetPreviewImportRequest"].ToString();
                // Case-insensitive matching lets the client send either camelCase or PascalCase
                // property names in the form field.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                datasetPreviewImportRequest = JsonSerializer.Deserialize<InputModels.Datasets.DatasetPreviewImportRequest>(datasetPreviewImportRequestJson, options);
            }

            // From the request, only the data-source type, target data-set id, remove-existing
            // flag and cache configuration name are used. The uploaded file and the caller's
            // UserDto complete the call.
            var responseModel = await _dataSetImportService.ImportDataSetFromFile(
                formFile,
                datasetPreviewImportRequest.DatasourceTypeId,
                datasetPreviewImportRequest.DatasetId,
                datasetPreviewImportRequest.IsNeedRemoveExistData,
                datasetPreviewImportRequest.CacheSourceConfigName,
                new UserDto(User), cToken);

            return Ok(responseModel);
        }

        [HttpPost]
        [ActionName("get-rows-for-import")]
        [ProducesResponseType(typeof(GetRowChangesForImportViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> GetInsertableRowsForImport(CancellationToken cancellationToken)
        {
            // No licence attribute is set on this action, so only the class-level
            // BaseLicensedResource applies.
            var formFile = Request.Form.Files.FirstOrDefault();

            if (formFile == null)
            {
                return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
            }

            var getRowsForImportRequest = new GetRowsForImportRequest();
            if (Request.Form.ContainsKey("getRowsForImportRequest"))
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };
                var getRowsForImportRequestJson = Request.Form["getRowsForImportRequest"].ToString();
                // A JSON null literal deserializes to null, and the ?? fallback then restores an
                // empty request, just as when the field is missing.
                getRowsForImportRequest = JsonSerializer.Deserialize<GetRowsForImportRequest>(getRowsForImportRequestJson, options) ?? new GetRowsForImportRequest();
            }

            var responseModel = await _dataSetImportService
                .GetRowsForImport(formFile, getRowsForImportRequest, new UserDto(User), cancellationToken);

            // The response copies the shape of a paged list with page 1 and 10000 rows per page
            // fixed, while TotalCount carries the service's real TotalRecords. For example, with
            // TotalRecords 25000 a client paging by these numbers would see the returned rows as a
            // single 10000-row page of 25000.
            return Ok(new
            {
                Pager = new Pager
                {
                    CurrentPage = 1,
                    CountOnPage = 10000
                },
                Result = new
                {
                    Fields = responseModel.DataSetColumns,
                    Rows = responseModel.FileData
                },
                TotalCount = responseModel.TotalRecords
            });
        }

        [HttpPost]
        [ActionName("get-org-struct-rows-for-import")]
        [ProducesResponseType(typeof(GetRowChangesForImportViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> GetOrgStructureRowsForImport([FromBody] GetOrgStructureRowsForImport request,
            CancellationToken cancellationToken)
        {
            // Both the file tables and the row request come from the JSON body; no file is
            // uploaded to this action.
            var responseModel = await _dataSetImportService
                .GetOrgStructureRowsForImport(request.FileDataSetsTablesData, request.GetRowsForImportRequest, new UserDto(User), cancellationToken);

            // Each dictionary entry keeps its key and gets the same fixed page-1, 10000-row
            // wrapper as get-rows-for-import. UniqueDataSetChangeRows become the rows and
            // DataSetChangeRowsCount becomes the total.
            return Ok(responseModel.ToDictionary(
                x => x.Key,
                x => new
                {
                    Pager = new Pager
                    {
                        CurrentPage = 1,
                        CountOnPage = 10000
                    },
                    Result = new
                    {
                        Fields = x.Value.Fields,
                        Rows = x.Value.UniqueDataSetChangeRows
                    },
                    TotalCount = x.Value.DataSetChangeRowsCount
                }
            ));
        }

        [HttpPost]
        [ActionName("create-catalog-with-data")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        public async Task<IActionResult> CreateCatalogWithData(CancellationToken cToken)
        {
            // Only the first uploaded file is used, and a request without one is rejected before
            // any JSON is parsed.
            var formFile = Request.Form.Files.FirstOrDefault();

            if (formFile == null)
            {
                return BadRequest(new { error = _localizer["FileIsNotFound"].ToString() });
            }

            // One options object serves both form fields below.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            // Десериализуем JSON строки в объекты
            var dataSetToCreate = new DataSetCreateModelRequest();
            // Without the dataSetToCreate field, an empty request model is mapped, so the service
            // receives a DTO with default values.
            if (Request.Form.ContainsKey("dataSetToCreate"))
            {
                var dataSetToCreateModelJson = Request.Form["dataSetToCreate"].ToString();
                dataSetToCreate = JsonSerializer.Deserialize<DataSetCreateModelRequest>(dataSetToCreateModelJson, options);
            }

            // Mapping happens before the try block, so mapping failures are not converted into the
            // 500 response below.
            var dataSetToCreateDto = _mapper.Map<DataSetCreateModelDto>(dataSetToCreate);

            var datasetPreviewImportRequest = new InputModels.Datasets.DatasetPreviewImportRequest();
            if (Request.Form.ContainsKey("datasetPreviewImportRequest"))
            {
                var datasetPreviewImportRequestJson = Request.Form["datasetPreviewImportRequest"].ToString();
                datasetPreviewImportRequest = JsonSerializer.Deserialize<InputModels.Datasets.DatasetPreviewImportRequest>(datasetPreviewImportRequestJson, options);
            }

            try
            {
                // The ?. covers a JSON null in the datasetPreviewImportRequest field, in which
                // case no cache configuration name is passed.
                var responseModel = await _dataSetImportService.ImportDataSetWithData(
                    formFile,
                    dataSetToCreateDto,
                    datasetPreviewImportRequest?.CacheSourceConfigName,
                    new UserDto(User),
                    cToken);

                return Ok(responseModel);
            }
            catch (Exception ex)
            {
                // Any exception from the import service becomes a 500 whose body carries the
                // exception's message. The JSON parsing above sits outside this try and is not
                // converted here.
                return StatusCode(StatusCodes.Status500InternalServerError, new WelveLia.SerializationTypes.Responses.ErrorResponse(ex.Message));
            }
        }

        [HttpGet]
        [ActionName("object-repository-sources")]
        [BaseLicensedResource]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
        [ProducesResponseType(typeof(List<ObjectRepositorySourceDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetObjectRepositorySources(
            [FromQuery][ResourceId] Guid mapId,
            [FromServices] IObjectRepositoryService objectRepositoryService,
            CancellationToken cToken)
        {
            // The object-source services are injected per action with FromServices, so they are
            // resolved only when these endpoints run. This action carries a ResourceAccess rule on
            // Map with the Editor role, with mapId marked ResourceId.
            var responseModel = await objectRepositoryService.GetSourcesForMapAsync(mapId, new UserDto(User), cToken);
            return Ok(responseModel);
        }

        [HttpGet]
        [ActionName("object-repository-search")]
        [BaseLicensedResource]
        [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
        [ProducesResponseType(typeof(List<ObjectRepositorySearchGroupDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> SearchObjectRepository(
            [FromQuery][ResourceId] Guid mapId,
            [FromQuery] string searchText,
            [FromQuery] int limitPerSource,
            [FromServices] IObjectRepositoryService objectRepositoryService,
            CancellationToken cToken)
        {
            // A null searchText becomes an empty string. limitPerSource is clamped: 0 or -3
            // becomes 5, 80 becomes 50, and 7 stays 7.
            var responseModel = await objectRepositoryService.SearchAsync(
                mapId,
                new UserDto(User),
                searchText ?? string.Empty,
                limitPerSource > 0 ? Math.Min(limitPerSource, MaxRepositorySearchLimit) : DefaultRepositorySearchLimit,
                cToken);

            return Ok(responseModel);
        }

        [HttpGet("{id}")]
        [ActionName("object-repository-rows")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(ObjectRepositoryRowsDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetObjectRepositoryRows(
            [FromRoute] Guid id,
            [FromQuery] string? searchText,
            [FromQuery] int pageNumber,
            [FromQuery] int pageSize,
            [FromServices] IObjectRepositoryService objectRepositoryService,
            CancellationToken cToken)
        {
            // Unlike the search action, searchText is passed through and may be null. The route is
            // api/v0/catalogs/object-repository-rows/{id}. A page number below 1 becomes 1, and
            // the page size maps 0 to 50, 500 to 200 and 25 to 25.
            var responseModel = await objectRepositoryService.GetRowsAsync(
                id,
                new UserDto(User),
                searchText,
                pageNumber > 0 ? pageNumber : 1,
                pageSize > 0 ? Math.Min(pageSize, MaxRepositoryPageSize) : DefaultRepositoryPageSize,
                cToken);

            return Ok(responseModel);
        }

        [HttpGet("{id}")]
        [ActionName("object-source")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(ObjectSourceConfigurationDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetObjectSource(
            [FromRoute] Guid id,
            [FromServices] IDataSetObjectSourceService objectSourceService,
            CancellationToken cToken)
        {
            // GET and PUT share the object-source action name, so the verb alone selects between
            // reading and saving the configuration for the same id.
            var responseModel = await objectSourceService.GetConfigurationAsync(id, new UserDto(User), cToken);
            return Ok(responseModel);
        }

        [HttpPut("{id}")]
        [ActionName("object-source")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
        public async Task<IActionResult> SaveObjectSource(
            [FromRoute] Guid id,
            [FromBody] SaveObjectSourceDto configuration,
            [FromServices] IDataSetObjectSourceService objectSourceService,
            CancellationToken cToken)
        {
            // The configuration from the body is saved for the route id, and the success response
            // echoes that id with a localized message.
            await objectSourceService.SaveConfigurationAsync(id, configuration, new UserDto(User), cToken);
            return Ok(new SuccessResponse(_localizer["ObjectSourceSaved"].ToString(), id));
        }

        [HttpGet]
        [ActionName("object-source-available-notation-elements")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(List<AvailableNotationDto>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetObjectSourceAvailableNotationElements(
            [FromServices] IDataSetObjectSourceService objectSourceService,
            CancellationToken cToken)
        {
            // Takes no id; the available notation elements are requested with nothing but the
            // cancellation token.
            var responseModel = await objectSourceService.GetAvailableNotationElementsAsync(cToken);
            return Ok(responseModel);
        }

        [HttpGet("{id}")]
        [ActionName("object-source-properties")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(ObjectSourcePropertyMappingDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetObjectSourceProperties(
            [FromRoute] Guid id,
            [FromQuery] int[] notationElementIds,
            [FromServices] IDataSetObjectSourceService objectSourceService,
            CancellationToken cToken)
        {
            // A missing list and an empty one both become null, so the service never receives an
            // empty array. For example, ?notationElementIds=3&notationElementIds=7 passes [3, 7],
            // while no such parameter passes null.
            var types = notationElementIds != null && notationElementIds.Length > 0 ? notationElementIds : null;
            var responseModel = await objectSourceService.GetPropertyMappingAsync(id, new UserDto(User), types, cToken);
            return Ok(responseModel);
        }

        [HttpGet("{id}")]
        [ActionName("object-source-usage-count")]
        [BaseLicensedResource]
        [ProducesResponseType(typeof(ObjectSourceUsageCountDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetObjectSourceUsageCount(
            [FromRoute] Guid id,
            [FromServices] IDataSetObjectSourceService objectSourceService,
            CancellationToken cToken)
        {
            // Returns the usage count the service computes for this data set and the caller's
            // UserDto.
            var responseModel = await objectSourceService.GetUsageCountAsync(id, new UserDto(User), cToken);
            return Ok(responseModel);
        }
    }
}
