using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;

namespace WelveLia.Services.DataSets
{
    /// <summary>
    /// Every mutating method queues commands from the factory on the shared invoker and runs them
    /// with ExecuteAllAsync. Read-only checks are passed straight to the data set service or read
    /// from the context.
    /// </summary>
    public class DataSetFacade : IDataSetFacade, IOhsRowMutationFacade
    {
        private readonly ICommandInvoker _commandInvoker;
        private readonly IDataSetService _dataSetService;

        private readonly PSDatabaseContext _db;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly ISecurityAuditService _securityAuditService;
        private readonly IMapper _mapper;

        private readonly ICommandFactory _commandFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSetFacade"/> class.
        /// </summary>
        /// <param name="commandInvoker">The command invoker instance.</param>
        /// <param name="commandFactory">The command factory instance.</param>
        /// <param name="dataSetService">The data set service instance.</param>
        /// <param name="db">The PostgreSQL database context.</param>
        /// <param name="localizer">The string localizer instance.</param>
        /// <param name="securityAuditService">The security audit service instance.</param>
        /// <param name="mapper">The mapper instance.</param>
        public DataSetFacade(
            ICommandInvoker commandInvoker,
            ICommandFactory commandFactory,
            IDataSetService dataSetService,
            PSDatabaseContext db,
            IStringLocalizer<SharedResource> localizer,
            ISecurityAuditService securityAuditService,
            IMapper mapper)
        {
            _commandInvoker = commandInvoker;
            _dataSetService = dataSetService;
            _db = db;
            _localizer = localizer;
            _securityAuditService = securityAuditService;
            _mapper = mapper;
            // Only the factory is checked here; a null factory fails at construction rather than
            // on first use.
            _commandFactory = commandFactory ?? throw new ArgumentNullException(nameof(commandFactory));
        }

        /// <summary>
        /// Creates a new data set with the specified details.
        /// </summary>
        /// <param name="dataSetDto">The data set creation model.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="creatorId">The unique identifier of the creator.</param>
        /// <param name="cToken">The cancellation token.</param>
        /// <returns>The unique identifier of the created data set.</returns>
        public async Task<Guid> CreateDataSetAsync(
            DataSetCreateModelDto dataSetDto,
            DataSetType dataSetType,
            Guid creatorId,
            CancellationToken cToken)
        {
            var createCommand =
                _commandFactory.CreateCreateTableCommand(dataSetDto, dataSetType, creatorId);
            _commandInvoker.AddCommand(createCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);

            // The id comes from the incoming model, not from the command, so the caller fixes it
            // before creation.
            return dataSetDto.Id;
        }

        /// <summary>
        /// Creates a new data set with the specified details.
        /// </summary>
        /// <param name="dataSetDto">The data set creation model.</param>
        /// <param name="creatorId">The unique identifier of the creator.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The unique identifier of the created data set.</returns>
        public async Task<Guid> CreateDataSetWithRelationAsync(
            DataSetCreateModelDto dataSetDto,
            Guid creatorId,
            CancellationToken cancellationToken)
        {
                var createCommand =
                    _commandFactory.CreateCreateTableCommand(dataSetDto, DataSetType.Catalog, creatorId);
                _commandInvoker.AddCommand(createCommand);

                if (dataSetDto.Fields.Any(x => x.IsForeignKey))
                {
                    DataSetFieldDto parentPkField = dataSetDto.Fields.Single(x => x.IsPrimaryKey);
                    DataSetFieldDto childFkField = dataSetDto.Fields.Single(x => x.IsForeignKey);
                    // The relation is self-referencing: the table's own primary key is the parent
                    // side and its foreign key is the child side. Single throws if the model has
                    // more than one primary key or foreign key field, or no primary key field.
                    var model = new RelationshipStructureDto(
                        Guid.NewGuid(), null, null, null,
                        dataSetDto.Id,
                        [parentPkField],
                        dataSetDto.Id,
                        [childFkField], ModelRelationshipType.OneToMany, DataSetType.Catalog);

                    // The relationship command is queued after the table command, so both run in
                    // the same ExecuteAllAsync call.
                    var createRelationshipCommand = _commandFactory.CreateCreateRelationshipCommand(model);

                    _commandInvoker.AddCommand(createRelationshipCommand);
                }

                await _commandInvoker.ExecuteAllAsync(cancellationToken);
                return dataSetDto.Id;
        }

        /// <summary>
        /// Delete data set by id.
        /// </summary>
        /// <param name="id">The unique identifier for the data set.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        public async Task DeleteDataSetAsync(Guid id, DataSetType dataSetType, CancellationToken cToken)
        {
            // The in-use check runs before any command is queued, so a refused deletion leaves the
            // invoker untouched.
            var result = await CanDeleteDataSetAsync(id, cToken);

            if (!result.CanDelete)
            {
                var message = _localizer["DataSetInUse", result.DataSetName, result.PropertyTemplateName].ToString();
                // The refusal is written to the security audit before the exception, so it is
                // recorded even though the caller only sees the throw.
                await _securityAuditService.LogWarning(
                    new SecurityLogArguments<LoggableAction>()
                    {
                        Action = LoggableAction.Update,
                        ActionResult = AuditOperationResult.Failed,
                        Resource = nameof(DataSet),
                        ResourceId = id.ToString(),
                        Message = message,
                        Payload = new
                        {
                            DataSetName = result.DataSetName,
                        },
                    }, cToken);

                throw new DataSetInUseException(message);
            }

            var deleteCommand = _commandFactory.CreateDeleteTableCommand(id, dataSetType);
            _commandInvoker.AddCommand(deleteCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Adds rows to a specified data set.
        /// </summary>
        /// <param name="dataSetId">The unique identifier of the data set to which rows will be added.</param>
        /// <param name="rowsData">
        /// A list of dictionaries where each dictionary represents a row,
        /// with column names as keys and column values as values.
        /// </param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        /// <returns>
        /// A task representing the asynchronous operation.
        /// </returns>
        public async Task AddRowsAsync(
            Guid dataSetId,
            List<Dictionary<string, object>> rowsData,
            DataSetType dataSetType,
            CancellationToken cToken)
        {
            var addRowsCommand = _commandFactory.CreateAddRowsCommand(dataSetId, rowsData, dataSetType);
            _commandInvoker.AddCommand(addRowsCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Updates rows in a specified data set.
        /// </summary>
        /// <param name="dataSetId">The unique identifier of the data set whose rows will be updated.</param>
        /// <param name="rowsData">
        /// A list of dictionaries where each dictionary represents a row to be updated,
        /// with column names as keys and column values as values.
        /// </param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="oldPrimaryKeys">Old primary key values.</param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        /// <returns>
        /// A task representing the asynchronous operation.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if the rows data is null or empty.</exception>
        public async Task UpdateRowsAsync(
            Guid dataSetId,
            List<Dictionary<string, object>> rowsData,
            DataSetType dataSetType,
            List<Dictionary<string, string>> oldPrimaryKeys,
            CancellationToken cToken)
        {
            // Empty input is rejected before anything is queued. oldPrimaryKeys is passed on
            // unchecked.
            if (rowsData == null || !rowsData.Any())
            {
                throw new ArgumentException("Rows data cannot be empty.");
            }

            var updateRowsCommand = _commandFactory.CreateUpdateRowsCommand(dataSetId, rowsData, dataSetType, oldPrimaryKeys);
            _commandInvoker.AddCommand(updateRowsCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Deletes rows from a specified data set.
        /// </summary>
        /// <param name="dataSetId">The unique identifier of the data set from which rows will be deleted.</param>
        /// <param name="keysToDelete">A list of conditions to identify the rows that need to be deleted.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        /// <returns>
        /// A task representing the asynchronous operation.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown when the keysToDelete list is null or empty.</exception>
        public async Task DeleteRowsAsync(Guid dataSetId, List<string> keysToDelete, DataSetType dataSetType, CancellationToken cToken)
        {
            // An empty key list is rejected, so the command never receives an empty condition
            // list.
            if (keysToDelete == null || keysToDelete.Count == 0)
            {
                throw new ArgumentException("Record IDs cannot be empty.");
            }

            var deleteRowsCommand = _commandFactory.CreateDeleteRowsCommand(dataSetId, keysToDelete, dataSetType);
            _commandInvoker.AddCommand(deleteRowsCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Deletes all rows of a specified data set.
        /// </summary>
        /// <param name="dataSetId">The unique identifier of the data set whose rows will be deleted.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        public async Task DeleteAllRowsAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cToken)
        {
            // There is no key filter; every row of the data set is removed.
            var deleteAllRowsCommand = _commandFactory.CreateDeleteAllRowsCommand(dataSetId, dataSetType);
            _commandInvoker.AddCommand(deleteAllRowsCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Deletes rows from the related data set corresponding to composite primary key conditions.
        /// </summary>
        /// <param name="dataSetId">The unique identifier of the data set table whose rows will be deleted.</param>
        /// <param name="keysToDelete">
        /// A list of dictionaries representing composite primary key conditions.
        /// Each dictionary maps column names to their corresponding values.
        /// </param>
        /// <param name="cToken">The cancellation token to cancel the operation.</param>
        /// <returns>
        /// A task representing the asynchronous operation.
        /// </returns>
        public async Task DeleteCompositePkRowsAsync(
            Guid dataSetId,
            List<Dictionary<string, string>> keysToDelete,
            CancellationToken cToken)
        {
            // An empty key list is rejected before the command is queued.
            if (keysToDelete == null || keysToDelete.Count == 0)
            {
                throw new ArgumentException("Record IDs cannot be empty.");
            }

            var deleteCompositePkRowsCommand =
                _commandFactory.CreateDeleteCompositePkRowsCommand(dataSetId, keysToDelete);
            _commandInvoker.AddCommand(deleteCompositePkRowsCommand);
            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Checks if the value of a specified column in a data set table is unique.
        /// </summary>
        /// <param name="checkUniqueDataSetValueDto">DTO with the data that must be checked for uniqueness.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cancellationToken">The cancellation token for the operation.</param>
        /// <returns>
        /// A boolean value indicating whether the column value is unique.
        /// </returns>
        public async Task<bool> CheckDataSetIsUniqueValue(
            CheckUniqueDataSetValueDto checkUniqueDataSetValueDto,
            DataSetType dataSetType,
            CancellationToken cancellationToken)
        {
            return await _dataSetService.CheckIsUniqueValue(
                checkUniqueDataSetValueDto.DataSetId,
                checkUniqueDataSetValueDto.FieldId,
                checkUniqueDataSetValueDto.Value,
                dataSetType,
                cancellationToken);
        }

        /// <summary>
        /// Checks whether a reference composite foreign key value exists in the database.
        /// </summary>
        /// <param name="valueExistRequest">The request containing the composite key structure to build the query.</param>
        /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
        /// <returns>A task representing the asynchronous operation, with the result indicating whether the value exists.</returns>
        public async Task<bool> CheckReferenceCompositeForeignKeyValueExist(
            CheckReferenceCompositeForeignKeyValueExistDto valueExistRequest,
            CancellationToken cancellationToken)
        {
            return await _dataSetService.CheckReferenceCompositeForeignKeyValueExist(
                valueExistRequest.CompositeKey,
                cancellationToken);
        }

        /// <summary>
        /// Checks cycle relation.
        /// </summary>
        /// <param name="fieldId">Field id.</param>
        /// <param name="value">Value.</param>
        /// <param name="currentRowId">Current row id.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Cycle exists or not.</returns>
        public async Task<bool> CheckCycleRelation(
            Guid fieldId,
            object value,
            object currentRowId,
            DataSetType dataSetType,
            CancellationToken cancellationToken)
        {
            return await _dataSetService.CheckCycleRelation(fieldId, value, currentRowId, dataSetType, cancellationToken);
        }

        /// <summary>
        /// Checks if the value exists in a specified column in a data set table.
        /// </summary>
        /// <param name="request">Request DTO with field id, value and data set type.</param>
        /// <param name="cancellationToken">The cancellation token for the operation.</param>
        /// <returns>
        /// A boolean value indicating whether the column value exists.
        /// </returns>
        public async Task<bool> CheckReferenceKeyValueExist(
            CheckReferenceKeyValueExistDto request,
            CancellationToken cancellationToken)
        {
            return await _dataSetService.CheckReferenceKeyExist(
                request.FieldId,
                request.Value,
                request.DataSetType,
                cancellationToken);
        }

        /// <summary>
        /// Checks whether a composite primary key value is unique by analyzing the query parameters extracted from the specified foreign key relationship.
        /// </summary>
        /// <param name="request">Request DTO with the composite key to verify uniqueness.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        /// <returns>A task representing the asynchronous operation, with a boolean result indicating whether the composite primary key value is unique.</returns>
        public async Task<bool> CheckIsUniqueCompositePrimaryKeyValue(
            CheckIsUniqueCompositePrimaryKeyValueDto request,
            CancellationToken cancellationToken)
        {
            return await _dataSetService.CheckIsUniqueCompositePrimaryKeyValue(request.CompositeKey, cancellationToken);
        }

        /// <summary>
        /// Update data set by id.
        /// </summary>
        /// <param name="model">Data set.</param>
        /// <param name="dataSetType">The type of the data set.</param>
        /// <param name="cToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task UpdateDataSetAsync(DataSetUpdateModelDto model, DataSetType dataSetType, CancellationToken cToken)
        {
            var updateTableCommand = _commandFactory.CreateUpdateTableCommand(model, dataSetType);
            _commandInvoker.AddCommand(updateTableCommand);

            // Relation maintenance happens only for org-structure data sets. For other types, only
            // the table update is queued.
            if (dataSetType == DataSetType.OrgStructure)
            {
                // This reads the stored fields before the queued update command runs at the end of
                // the method. Fields added in this same update are therefore not here, which is
                // why a new foreign key is taken from model.FieldsToAdd below.
                var dsEntity = await _db.DataSets.Include(dataSet => dataSet.Fields)
                    .FirstOrDefaultAsync(x => x.Id == model.DataSetId, cToken);

                // If the data set is not found, the table update still runs without any relation
                // commands.
                if (dsEntity != null)
                {
                    // fkFieldId is the id of the foreign key field as currently stored. The
                    // removal check below compares FieldsToRemove against it.
                    Guid fkFieldId = dsEntity.Fields.FirstOrDefault(x => x.IsForeignKey)?.Id ?? Guid.Empty;
                    // Single throws unless the stored data set has exactly one primary key field.
                    var pkField = dsEntity.Fields.Single(x => x.IsPrimaryKey);
                    var fkField = dsEntity.Fields.FirstOrDefault(x => x.IsForeignKey);
                    // The relation points the table at itself: parent and child are both
                    // model.DataSetId. The foreign key references the primary key of the same
                    // table.
                    RelationshipStructureDto model1 = new RelationshipStructureDto(
                        Guid.NewGuid(), null, null, null,
                        model.DataSetId,
                        [_mapper.Map<DataSetFieldDto>(pkField)],
                        model.DataSetId,
                        [_mapper.Map<DataSetFieldDto>(fkField)], ModelRelationshipType.OneToMany, DataSetType.OrgStructure);

                    // Hierarchy tables never get a new relationship here, even when a foreign key
                    // field is added.
                    if (!dsEntity.IsHierarchy)
                    {
                        if (model.FieldsToAdd.Any(x => x.IsForeignKey))
                        {
                            // The child side is replaced with the foreign key field being added,
                            // because the stored entity has no such field yet. Single throws if
                            // the update adds more than one foreign key field.
                            model1.ChildFields.Clear();
                            model1.ChildFields.Add(model.FieldsToAdd.Single(x => x.IsForeignKey));
                            var createRelationshipCommand1 = _commandFactory.CreateCreateRelationshipCommand(model1);
                            _commandInvoker.AddCommand(createRelationshipCommand1);
                        }
                    }

                    // Removal uses model1, so its child side is the stored foreign key unless it
                    // was replaced above by a newly added one.
                    if (model.FieldsToRemove.Contains(fkFieldId))
                    {
                        var removeRelationshipCommand = _commandFactory.CreateRemoveRelationshipCommand(model1);
                        _commandInvoker.AddCommand(removeRelationshipCommand);
                    }
                }
            }

            await _commandInvoker.ExecuteAllAsync(cToken);
        }

        /// <summary>
        /// Determines whether a data set can be deleted.
        /// </summary>
        /// <param name="id">The ID of the data set.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        /// <returns>
        /// The check result with the flag whether the data set can be deleted.
        /// </returns>
        public async Task<CanDeleteDataSetResponse> CanDeleteDataSetAsync(Guid id, CancellationToken cancellationToken)
        {
            // Only the first property template that references the data set is fetched. Its names
            // are used for the refusal message.
            var propertyTemplate = await _db.PropertyTemplates
                .AsNoTracking()
                .Include(x => x.DataSetPropertyTemplate)
                .ThenInclude(x => x.DataSet)
                .Where(x => x.DataSetPropertyTemplate.DataSetId == id)
                .FirstOrDefaultAsync(cancellationToken);

            // CanDelete is true only when no template references the data set; both names are then
            // null.
            return new CanDeleteDataSetResponse(
                propertyTemplate?.DataSetPropertyTemplate.DataSet.Name,
                propertyTemplate?.DisplayName,
                propertyTemplate == default);
        }

        /// <summary>
        /// Create org struct skeleton.
        /// </summary>
        /// <param name="request">Request.</param>
        /// <param name="creatorId">Creator id.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task operation a boolean result indicating whether the structure was successfully created.</returns>
        /// <exception cref="ValidationException">Validation exception.</exception>
        /// <exception cref="ArgumentNullException">Request is null.</exception>
        public async Task<bool> CreateSkeletonAsync(
            CreateSkeletonDto request,
            Guid creatorId,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A skeleton needs at least two datasets and one relation; otherwise a validation
            // exception is thrown and nothing is queued.
            if (request.Datasets == null || request.Datasets.Length < 2)
            {
                throw new FluentValidation.ValidationException("Необходимо иметь хотя бы два набора данных.");
            }

            if (request.Relations == null || request.Relations.Length < 1)
            {
                throw new FluentValidation.ValidationException("Необходимо определить хотя бы одну взаимосвязь.");
            }

            // Maps a dataset id from the request to the command id that later relations must wait
            // for. A relation whose endpoint is missing from this map fails with an exception
            // before anything executes.
            var datasetCommandMap = new Dictionary<Guid, Guid>();
            // A fresh org structure id is generated here and passed to every table command, tying
            // the new tables to this structure.
            var orgStructureId = Guid.NewGuid();
            var orgStructCommand = _commandFactory.CreateCreateOrgStructureCommand(
                orgStructureId,
                request.OrgStructureTemplate,
                request.IsBusinessRolesEnabled);

            _commandInvoker.AddCommand(orgStructCommand);

            foreach (var dataset in request.Datasets!)
            {
                var createDatasetCommand =
                    _commandFactory.CreateCreateTableCommand(
                        dataset,
                        DataSetType.OrgStructure,
                        creatorId,
                        orgStructureId);

                _commandInvoker.AddCommand(createDatasetCommand);

                // A dataset without an id is keyed by its create command id. Relations that refer
                // to it by dataset id will then not find it in the map.
                var entityId = dataset.Id != Guid.Empty ? dataset.Id : createDatasetCommand.Id;
                datasetCommandMap[entityId] = createDatasetCommand.Id;
            }

            // Holds the same instances taken from request.Relations, so the Except in the final
            // loop drops exactly the relations already handled through a composite foreign key.
            var compositeFkRelations = new HashSet<RelationshipStructureDto>();
            foreach (var dataset in request.Datasets!)
            {
                var compositeFkFields = dataset.Fields
                    .Where(x => x.IsPartOfCompositeForeignKey)
                    .ToList();

                if (compositeFkFields.Count == 0)
                {
                    continue;
                }

                // A dataset that appears as RelationDatasetId of some relation gets no composite
                // foreign key command here, even if it has composite key fields.
                var correspondingRelation = request.Relations
                    .FirstOrDefault(x => x.RelationDatasetId == dataset.Id);

                if (correspondingRelation == null)
                {
                    // The parent relation is one where this dataset is the child and whose child
                    // fields include every composite foreign key field of the dataset. A relation
                    // covering only some of them does not match.
                    var parentRelation = request.Relations.FirstOrDefault(relation =>
                        relation.ChildDataSetId == dataset.Id &&
                        compositeFkFields.Select(x => x.Id).All(fieldId => relation.ChildFields.Select(x => x.Id).Contains(fieldId)));

                    if (parentRelation == null)
                    {
                        throw new Exception("Родительский датасет не найден");
                    }

                    compositeFkRelations.Add(parentRelation);

                    // The child here is the current dataset, so it is found only if it was keyed
                    // by its own id above.
                    if (!datasetCommandMap.TryGetValue(parentRelation.ChildDataSetId, out var childDatasetCommandId))
                    {
                        throw new Exception($"Команда создания дочернего набора данных с ID {parentRelation.ChildDataSetId} не найдена.");
                    }

                    var compositeFkCommand = _commandFactory.CreateCreateCompositeForeignKeyCommand(
                        parentRelation,
                        compositeFkFields,
                        new List<Guid> { childDatasetCommandId });
                    _commandInvoker.AddCommand(compositeFkCommand);

                    // This overwrites the create-command entry for the dataset with the composite
                    // key command id. Later relations that name this dataset then depend on the
                    // composite key command, not only on the table creation.
                    var entityId = dataset.Id != Guid.Empty ? dataset.Id : compositeFkCommand.Id;
                    datasetCommandMap[entityId] = compositeFkCommand.Id;
                }
            }

            foreach (var relation in request.Relations.Except(compositeFkRelations))
            {
                var parentDatasetId = relation.ParentDataSetId;
                var childDatasetId = relation.ChildDataSetId;

                if (!datasetCommandMap.TryGetValue(parentDatasetId, out var parentDatasetCommandId))
                {
                    throw new Exception($"Команда создания родительского набора данных с ID {parentDatasetId} не найдена.");
                }

                if (!datasetCommandMap.TryGetValue(childDatasetId, out var childDatasetCommandId))
                {
                    throw new Exception($"Команда создания дочернего набора данных с ID {childDatasetId} не найдена.");
                }

                // The relationship depends on the commands that create, or link by composite key,
                // both of its endpoints.
                List<Guid> requiredCommandIds = [parentDatasetCommandId, childDatasetCommandId];

                var createRelationshipCommand = _commandFactory.CreateCreateRelationshipCommand(relation, requiredCommandIds);
                _commandInvoker.AddCommand(createRelationshipCommand);
            }

            // All queued commands run together. The method returns true whenever execution does
            // not throw.
            await _commandInvoker.ExecuteAllAsync(cancellationToken);

            return true;
        }

        /// <summary>
        /// Delete org struct skeleton.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DeleteOrgStructSkeletonAsync(CancellationToken cancellationToken)
        {
            // The command takes no arguments, so which skeleton is removed is decided by the
            // factory and the command.
            var deleteOrgStructSkeletonCommand = _commandFactory.CreateDeleteOrgStructureCommand();

            _commandInvoker.AddCommand(deleteOrgStructSkeletonCommand);
            await _commandInvoker.ExecuteAllAsync(cancellationToken);
        }
    }
}
