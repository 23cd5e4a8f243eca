/*
 * Validates a relationship DTO and the extra field DTOs for a composite foreign key during
 * construction. On execution it converts both into domain entities and hands them to the table
 * management service in one AddCompositeForeignKeyAsync call. An invalid relation or any invalid
 * field throws, so an existing instance holds only input that passed its validators when it was
 * built.
 */
using MapsterMapper;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using FluentValidation;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class CreateCompositeForeignKeyCommand : ICommand
    {
        private readonly RelationshipStructureDto _relation;
        private readonly List<DataSetFieldDto> _fields;
        private readonly IMapper _mapper;
        private readonly ITableManagementService _tableManagementService;
        /// <summary>
        /// Fresh per instance, so it is not the relationship's Id taken from the DTO.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public CreateCompositeForeignKeyCommand(
            ITableManagementService tableManagementService,
            RelationshipStructureDto relation,
            List<DataSetFieldDto> fields,
            IValidator<RelationshipStructureDto> relationsValidator,
            IValidator<DataSetFieldDto> fieldsValidator,
            IMapper mapper,
            IEnumerable<Guid>? dependencies = null)
        {
            _tableManagementService = tableManagementService ?? throw new ArgumentNullException(nameof(tableManagementService));
            _fields = fields;
            _mapper = mapper;
            _relation = relation;

            // The relation is checked before any field, so when both are invalid only the
            // relation's errors are reported.
            var relationValidationResult = relationsValidator.Validate(relation);
            if (!relationValidationResult.IsValid)
            {
                throw new ValidationException(relationValidationResult.Errors);
            }

            // fields is enumerated here and must not be null. The first failing field throws with
            // its own errors only, and later fields are not checked; an empty list passes.
            foreach (var field in fields)
            {
                var fieldValidationResult = fieldsValidator.Validate(field);
                if (!fieldValidationResult.IsValid)
                {
                    throw new ValidationException(fieldValidationResult.Errors);
                }
            }

            // A null dependency list becomes an empty sequence, so Dependencies is never null.
            Dependencies = dependencies ?? Enumerable.Empty<Guid>();
        }

        public IEnumerable<Guid> Dependencies { get; }

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            // The four field lists of the relationship go through the mapper, while the ids and
            // RelationshipType are copied directly.
            var relation = new DataSetRelationship
            {
                Id = _relation.Id,
                RelationDatasetId = _relation.RelationDatasetId,
                RelationDatasetParentFields = _mapper.Map<List<DataSetField>>(_relation.RelationDatasetParentFields),
                RelationDatasetChildFields = _mapper.Map<List<DataSetField>>(_relation.RelationDatasetChildFields),
                ParentDataSetId = _relation.ParentDataSetId,
                ParentFields = _mapper.Map<List<DataSetField>>(_relation.ParentFields),
                ChildDataSetId = _relation.ChildDataSetId,
                ChildFields = _mapper.Map<List<DataSetField>>(_relation.ChildFields),
                RelationshipType = _relation.RelationshipType,
            };

            // The extra fields are copied property by property rather than mapped, so a property
            // added to both DataSetFieldDto and DataSetField is not carried over unless it is
            // listed here.
            var relationFields = _fields.Select(fieldDto => new DataSetField
            {
                Id = fieldDto.Id,
                Name = fieldDto.Name,
                Alias = fieldDto.Alias,
                DataType = fieldDto.DataType,
                IsPrimaryKey = fieldDto.IsPrimaryKey,
                IsRequired = fieldDto.IsRequired,
                IsUnique = fieldDto.IsUnique,
                DisplayOrder = fieldDto.DisplayOrder,
                DefaultValue = fieldDto.DefaultValue,
                IsMain = fieldDto.IsMain,
                IsForeignKey = fieldDto.IsForeignKey,
                IsPartOfCompositeForeignKey = fieldDto.IsPartOfCompositeForeignKey,
                DatasetIdForCompositeForeignKey = fieldDto.DatasetIdForCompositeForeignKey,
                FieldIdForCompositeForeignKey = fieldDto.FieldIdForCompositeForeignKey
            }).ToList();

            // The relation and its fields are sent together in a single call, with the
            // cancellation token passed through.
            await _tableManagementService.AddCompositeForeignKeyAsync(relation, relationFields, cToken);
        }
    }
}
