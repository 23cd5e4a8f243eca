/*
 * Validates a data set creation DTO when constructed. On execution it builds a DataSet entity from
 * the DTO plus the creator id and optional org structure id, then hands it to CreateDataSetAsync
 * with the data set type.
 */
using MapsterMapper;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using FluentValidation;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class CreateTableCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly DataSetCreateModelDto _dataSet;
        private readonly IDataSetService _dataSetService;
        private readonly IMapper _mapper;
        private readonly Guid _creatorId;
        private readonly Guid? _orgStructureId;
        private readonly DataSetType _dataSetType;

        public CreateTableCommand(
            IDataSetService dataSetService,
            DataSetCreateModelDto dataSet,
            DataSetType dataSetType,
            Guid creatorId,
            Guid? orgStructureId,
            IValidator<DataSetCreateModelDto> validator,
            IMapper mapper)
        {
            _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));

            // Runs before any field is set, so an invalid DTO throws ValidationException and no
            // instance is created.
            var validationResult = validator.Validate(dataSet);
            if (!validationResult.IsValid)
            {
                throw new ValidationException(validationResult.Errors);
            }

            _dataSet = dataSet;
            _creatorId = creatorId;
            _dataSetType = dataSetType;
            _orgStructureId = orgStructureId;
            _mapper = mapper;
        }

        public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            // The creator comes from the constructor argument rather than the DTO, and field DTOs
            // go through the mapper. Each tag id becomes a DataSetTag holding only that Id: TagIds
            // [a, b] gives two tags with Ids a and b, and an empty TagIds gives an empty list.
            // OrgStructureId stays null when the factory call omitted it.
            var dataSet = new DataSet
            {
                Id = _dataSet.Id,
                CreatedBy = _creatorId,
                Name = _dataSet.Name,
                Description = _dataSet.Description,
                IsAdditionalTable = _dataSet.IsAdditionalTable,
                IsTemplateTable = _dataSet.IsTemplateTable,
                IsBusinessRoleRelatedTable = _dataSet.IsBusinessRoleRelatedTable,
                Fields = _mapper.Map<List<DataSetField>>(_dataSet.Fields),
                DisplayOrder = _dataSet.DisplayOrder,
                Tags = _dataSet.TagIds.Select(x => new DataSetTag { Id = x }).ToList(),
                OrgStructureId = _orgStructureId,
            };
            // The data set type is not stored on the entity, so it is passed separately along with
            // the token.
            await _dataSetService.CreateDataSetAsync(dataSet, _dataSetType, cToken);
        }
    }
}
