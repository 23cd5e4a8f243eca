using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations;

/// <summary>
/// Команда для обновления строк в наборе данных.
/// </summary>
public class UpdateRowsCommand : ICommand
{
    private readonly IDataSetService _dataSetService;

    private readonly Guid _dataSetId;
    private readonly List<Dictionary<string, object>> _rowsData;
    private readonly List<Dictionary<string, string>>? _oldPrimaryKeys;
    private readonly DataSetType _dataSetType;


    public Guid Id { get; } = Guid.NewGuid();


    /// <summary>
    /// Конструктор команды обновления строк в наборе данных.
    /// </summary>
    /// <param name="dataSetService">Сервис управления данными набора данных.</param>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="rowsData">Список строк для обновления.</param>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="dataSetService"/> равен <see langword="null" /> или если <paramref name="rowsData"/> равен <see langword="null" />.</exception>
    public UpdateRowsCommand(
        IDataSetService dataSetService,
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        List<Dictionary<string, string>>? oldPrimaryKeys)
    {
        // The service is checked before any field is assigned, so a null service throws without
        // storing anything.
        _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
        _dataSetId = dataSetId;
        // A null list throws, but an empty list is accepted and still passed to UpdateRowsAsync.
        _rowsData = rowsData ?? throw new ArgumentNullException(nameof(rowsData));
        // This may be null and is passed through unchanged; this class gives null no meaning of
        // its own.
        _oldPrimaryKeys = oldPrimaryKeys;
        _dataSetType = dataSetType;
    }


    /// <summary>
    /// Зависимости команды.
    /// </summary>
    /// <value>
    /// Список идентификаторов команд, от выполнения которых зависит текущая команда.
    /// </value>
    public IEnumerable<Guid> Dependencies => Array.Empty<Guid>();


    /// <summary>
    /// Асинхронно выполняет команду на обновление строк в наборе данных.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    public async Task ExecuteAsync(CancellationToken cToken)
    {
        // This command runs no validator, so rows reach UpdateRowsAsync as given and checking them
        // is left to the service.
        await _dataSetService.UpdateRowsAsync(_dataSetId, _rowsData, _dataSetType, _oldPrimaryKeys, cToken);
    }
}
