using FluentValidation;
using MapsterMapper;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations;

/// <summary>
/// Команда для удаления связи между таблицами данных в системе.
/// </summary>
public class RemoveRelationshipCommand : ICommand
{
    private readonly RelationshipStructureDto _request;
    private readonly IMapper _mapper;
    private readonly ITableManagementService _tableManagementService;

    /// <summary>
    /// A new Guid is made for each instance; other commands refer to this one by it in their
    /// Dependencies.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Конструктор команды удаления связи между таблицами данных.
    /// </summary>
    /// <param name="tableManagementService">Сервис управления таблицами данных.</param>
    /// <param name="request">Запрос на удаление связи между таблицами данных.</param>
    /// <param name="validator">Валидатор запроса.</param>
    /// <param name="mapper">Маппер для преобразования объектов.</param>
    /// <param name="dependencies">Зависимости операций до удаления связи.</param>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="tableManagementService"/> равен <see langword="null" />.</exception>
    /// <exception cref="ValidationException">Выбрасывается, если запрос не прошёл валидацию.</exception>
    public RemoveRelationshipCommand(
        ITableManagementService tableManagementService,
        RelationshipStructureDto request,
        IValidator<RelationshipStructureDto> validator,
        IMapper mapper,
        IEnumerable<Guid>? dependencies = null)
    {
        // Only the service is checked for null here. The validator is called a few lines below, so
        // a null validator fails there instead.
        _tableManagementService = tableManagementService ?? throw new ArgumentNullException(nameof(tableManagementService));
        _request = request;
        _mapper = mapper;

        // Validation runs in the constructor, so an invalid request throws while the command is
        // being built, before any queued command runs.
        var validationResult = validator.Validate(request);

        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        // A null argument becomes an empty sequence, so callers can enumerate Dependencies without
        // a null check.
        Dependencies = dependencies ?? Enumerable.Empty<Guid>();
    }

    /// <summary>
    /// Зависимости команды.
    /// </summary>
    /// <value>
    /// Список идентификаторов команд, от выполнения которых зависит текущая команда.
    /// </value>
    public IEnumerable<Guid> Dependencies { get; }

    /// <summary>
    /// Асинхронно выполняет команду на удаление связи между таблицами данных в системе.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public async Task ExecuteAsync(CancellationToken cToken)
    {
        // The entity is built at execution time, and Mapster maps each of the four field lists
        // into DataSetField lists.
        var relationship = new DataSetRelationship
        {
            Id = _request.Id,
            RelationDatasetId = _request.RelationDatasetId,
            RelationDatasetParentFields = _mapper.Map<List<DataSetField>>(_request.RelationDatasetParentFields),
            RelationDatasetChildFields = _mapper.Map<List<DataSetField>>(_request.RelationDatasetChildFields),
            ParentDataSetId = _request.ParentDataSetId,
            ParentFields = _mapper.Map<List<DataSetField>>(_request.ParentFields),
            ChildDataSetId = _request.ChildDataSetId,
            ChildFields = _mapper.Map<List<DataSetField>>(_request.ChildFields),
            RelationshipType = _request.RelationshipType
        };

        // The data set type comes from the request, not from the relationship entity.
        await _tableManagementService
            .RemoveRelationshipAsync(relationship, _request.DataSetType, cToken);
    }
}
