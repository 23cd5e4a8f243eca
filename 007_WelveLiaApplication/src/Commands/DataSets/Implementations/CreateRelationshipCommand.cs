/*
 * Validates a relationship request once at construction and throws ValidationException from the
 * constructor for invalid input, so no command is created for it. On execution it maps the request
 * into a DataSetRelationship entity and passes it to AddRelationshipAsync together with the
 * request's DataSetType.
 */
using MapsterMapper;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.TableManagement;
using FluentValidation;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class CreateRelationshipCommand : ICommand
    {
        private readonly RelationshipStructureDto _request;
        private readonly IMapper _mapper;
        private readonly ITableManagementService _tableManagementService;
        public Guid Id { get; } = Guid.NewGuid();

        public CreateRelationshipCommand(
            ITableManagementService tableManagementService,
            RelationshipStructureDto request,
            IValidator<RelationshipStructureDto> validator,
            IMapper mapper,
            IEnumerable<Guid>? dependencies = null)
        {
            _tableManagementService = tableManagementService ?? throw new ArgumentNullException(nameof(tableManagementService));
            _request = request;
            _mapper = mapper;

            // Validation runs after the fields are assigned, but a failure throws, so no partly
            // built instance escapes.
            var validationResult = validator.Validate(request);
            if (!validationResult.IsValid)
            {
                throw new ValidationException(validationResult.Errors);
            }

            // Null becomes an empty sequence; otherwise the given ids are exposed unchanged
            // through Dependencies.
            Dependencies = dependencies ?? Enumerable.Empty<Guid>();
        }

        public IEnumerable<Guid> Dependencies { get; }

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            // The entity is built anew on each ExecuteAsync call from the stored request; the four
            // field lists go through the mapper.
            var relation = new DataSetRelationship
            {
                Id = _request.Id,
                RelationDatasetId = _request.RelationDatasetId,
                RelationDatasetParentFields = _mapper.Map<List<DataSetField>>(_request.RelationDatasetParentFields),
                RelationDatasetChildFields = _mapper.Map<List<DataSetField>>(_request.RelationDatasetChildFields),
                ParentDataSetId = _request.ParentDataSetId,
                ParentFields = _mapper.Map<List<DataSetField>>(_request.ParentFields),
                ChildDataSetId = _request.ChildDataSetId,
                ChildFields = _mapper.Map<List<DataSetField>>(_request.ChildFields),
                RelationshipType = _request.RelationshipType,
            };

            // DataSetType is not part of the entity, so it travels as a separate argument.
            await _tableManagementService.AddRelationshipAsync(relation, _request.DataSetType, cToken);
        }
    }
}
