/*
 * Builds ready-to-run ICommand objects for data set, relationship, row and org structure
 * operations. Each Create method resolves the service it needs, and any FluentValidation
 * validators, from the injected IServiceProvider at call time. It then passes them with the
 * caller's arguments into a new command's constructor. The shared IMapper goes only to commands
 * that turn DTO field lists into domain entities. Nothing runs until the caller invokes
 * ExecuteAsync on the returned command; commands that validate do so inside their constructor, so
 * a Create call itself can throw a ValidationException.
 */
using MapsterMapper;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using FluentValidation;
using WelveLia.Application.DTOs.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class CommandFactory : ICommandFactory
    {
        /// <summary>
        /// Handed to the relationship, composite key and table creation commands; it is stored
        /// without a null check, unlike the service provider.
        /// </summary>
        private readonly IMapper _mapper;

        /// <summary>
        /// Services are resolved on every Create call rather than cached, so each command receives
        /// whatever instance the container's registered lifetime yields at that moment.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public CommandFactory(IServiceProvider serviceProvider, IMapper mapper)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _mapper = mapper;
        }

        public ICommand CreateCreateOrgStructureCommand(Guid orgStructureId, OrgStructureTemplate template, bool isBusinessRolesEnabled = false)
        {
            // GetRequiredService throws InvalidOperationException when no IOrgStructureService is
            // registered, so a missing registration fails here rather than at execution.
            IOrgStructureService service = _serviceProvider.GetRequiredService<IOrgStructureService>();
            return new CreateOrgStructureCommand(service, orgStructureId, template, isBusinessRolesEnabled);
        }

        public ICommand CreateDeleteOrgStructureCommand()
        {
            IOrgStructureService service = _serviceProvider.GetRequiredService<IOrgStructureService>();
            // The delete command takes no identifier; which structure is removed is left entirely
            // to the service.
            return new DeleteOrgStructCommand(service);
        }

        public ICommand CreateCreateTableCommand(DataSetCreateModelDto dataSetCreateModelDto, DataSetType dataSetType, Guid creatorId, Guid? orgStructureId = null)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            // Passing the validator in lets CreateTableCommand reject an invalid DTO in its
            // constructor, so this method throws ValidationException instead of returning a
            // command.
            IValidator<DataSetCreateModelDto> validator = _serviceProvider.GetRequiredService<IValidator<DataSetCreateModelDto>>();
            return new CreateTableCommand(dataSetService, dataSetCreateModelDto, dataSetType, creatorId, orgStructureId, validator, _mapper);
        }

        public ICommand CreateUpdateTableCommand(DataSetUpdateModelDto updatedDataSet, DataSetType dataSetType)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            IValidator<DataSetUpdateModelDto> validator = _serviceProvider.GetRequiredService<IValidator<DataSetUpdateModelDto>>();
            return new UpdateTableCommand(dataSetService, updatedDataSet, dataSetType, validator);
        }

        public ICommand CreateDeleteTableCommand(Guid dataSetId, DataSetType dataSetType)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new DeleteTableCommand(dataSetService, dataSetId, dataSetType);
        }

        /// <summary>
        /// dependencies may be null; the command turns null into an empty sequence and exposes the
        /// ids through its Dependencies property.
        /// </summary>
        public ICommand CreateCreateRelationshipCommand(RelationshipStructureDto request, IEnumerable<Guid>? dependencies = null)
        {
            ITableManagementService service = _serviceProvider.GetRequiredService<ITableManagementService>();
            // The create command validates the request with this validator in its constructor and
            // throws ValidationException on failure.
            IValidator<RelationshipStructureDto> validator = _serviceProvider.GetRequiredService<IValidator<RelationshipStructureDto>>();
            return new CreateRelationshipCommand(service, request, validator, _mapper, dependencies);
        }

        public ICommand CreateRemoveRelationshipCommand(RelationshipStructureDto request, IEnumerable<Guid>? dependencies = null)
        {
            ITableManagementService service = _serviceProvider.GetRequiredService<ITableManagementService>();
            IValidator<RelationshipStructureDto> validator = _serviceProvider.GetRequiredService<IValidator<RelationshipStructureDto>>();
            return new RemoveRelationshipCommand(service, request, validator, _mapper, dependencies);
        }

        /// <summary>
        /// Two validators are needed: the relation is checked once and each entry of fields is
        /// checked one by one, all before the command is returned.
        /// </summary>
        public ICommand CreateCreateCompositeForeignKeyCommand(RelationshipStructureDto relation, List<DataSetFieldDto> fields, IEnumerable<Guid>? dependencies = null)
        {
            ITableManagementService service = _serviceProvider.GetRequiredService<ITableManagementService>();
            IValidator<RelationshipStructureDto> relationsValidator = _serviceProvider.GetRequiredService<IValidator<RelationshipStructureDto>>();
            IValidator<DataSetFieldDto> fieldsValidator = _serviceProvider.GetRequiredService<IValidator<DataSetFieldDto>>();
            return new CreateCompositeForeignKeyCommand(service, relation, fields, relationsValidator, fieldsValidator, _mapper, dependencies);
        }

        public ICommand CreateAddRowsCommand(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new AddRowsCommand(dataSetService, dataSetId, rowsData, dataSetType);
        }

        /// <summary>
        /// oldPrimaryKeys is passed through unchanged alongside the new row data; the factory does
        /// not compare the two lists.
        /// </summary>
        public ICommand CreateUpdateRowsCommand(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, List<Dictionary<string, string>> oldPrimaryKeys)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new UpdateRowsCommand(dataSetService, dataSetId, rowsData, dataSetType, oldPrimaryKeys);
        }

        public ICommand CreateDeleteRowsCommand(Guid dataSetId, List<string> recordIds, DataSetType dataSetType)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new DeleteRowsCommand(dataSetService, dataSetId, recordIds, dataSetType);
        }

        public ICommand CreateDeleteAllRowsCommand(Guid dataSetId, DataSetType dataSetType)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new DeleteAllRowsCommand(dataSetService, dataSetId, dataSetType);
        }

        /// <summary>
        /// Unlike the other row commands, this one takes no DataSetType, and rows are identified by
        /// key/value dictionaries rather than record id strings.
        /// </summary>
        public ICommand CreateDeleteCompositePkRowsCommand(Guid dataSetId, List<Dictionary<string, string>> keysToDelete)
        {
            IDataSetService dataSetService = _serviceProvider.GetRequiredService<IDataSetService>();
            return new DeleteCompositePkRowsCommand(dataSetService, dataSetId, keysToDelete);
        }
    }
}
