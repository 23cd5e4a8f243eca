using FluentValidation;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations;

/// <summary>
/// Команда для обновления таблицы данных в системе.
/// </summary>
public class UpdateTableCommand : ICommand
{
    private readonly IDataSetService _dataSetService;
    private readonly DataSetUpdateModelDto _updatedDataSet;
    private readonly DataSetType _dataSetType;


    public Guid Id { get; } = Guid.NewGuid();


    /// <summary>
    /// Конструктор команды обновления таблицы данных.
    /// </summary>
    /// <param name="dataSetService">Сервис управления данными набора данных.</param>
    /// <param name="dataSetUpdateDto">Обновляемый набор данных.</param>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="dataSetService"/> или <paramref name="dataSetUpdateDto"/> равны <see langword="null" />.</exception>
    public UpdateTableCommand(
        IDataSetService dataSetService,
        DataSetUpdateModelDto dataSetUpdateDto,
        DataSetType dataSetType,
        IValidator<DataSetUpdateModelDto> validator)
    {
        // Validation runs before the null checks, so an invalid DTO throws ValidationException
        // before the service argument is checked.
        var validationResult = validator.Validate(dataSetUpdateDto);

        // The exception carries the FluentValidation errors, and no command is created.
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
        _updatedDataSet = dataSetUpdateDto ?? throw new ArgumentNullException(nameof(dataSetUpdateDto));
        _dataSetType = dataSetType;
    }


    /// <summary>
    /// Зависимости команды.
    /// </summary>
    /// <value>
    /// Список идентификаторов команд, от выполнения которых зависит текущая команда.
    /// </value>
    public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();


    /// <summary>
    /// Асинхронно выполняет команду на обновление таблицы данных в системе.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public async Task ExecuteAsync(CancellationToken cToken)
    {
        // The type fixed at construction travels with the DTO, so one DTO shape serves every
        // DataSetType.
        await _dataSetService.UpdateDataSetAsync(_updatedDataSet, _dataSetType, cToken);
    }
}
