/*
 * Wraps one request to add rows to a data set so that it can be run later as a command. The
 * constructor checks and stores the service, target data set ID, row data and data set type. When
 * ExecuteAsync runs, it passes all of them and the cancellation token to the service's
 * AddRowsAsync in one call.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations;

public class AddRowsCommand : ICommand
{
    private readonly Guid                                                     _dataSetId;
    private readonly IDataSetService                                          _dataSetService;
    private readonly List<Dictionary<string, object>>                         _rowsData;
    private readonly DataSetType                                              _dataSetType;

    /// <summary>
    /// Each instance gets a new random Guid when it is created, so two commands built with
    /// identical arguments still have different IDs.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public AddRowsCommand(IDataSetService                                 dataSetService,
                          Guid                                            dataSetId,
                          List<Dictionary<string, object>>                rowsData,
                          DataSetType                                     dataSetType)
    {
        _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
        _dataSetId      = dataSetId;
        // The list reference is stored, not copied, so any changes the caller makes to it before
        // execution reach the service.
        _rowsData       = rowsData       ?? throw new ArgumentNullException(nameof(rowsData));
        _dataSetType    = dataSetType;
    }

    /// <summary>
    /// An empty sequence means the command declares no other commands that it depends on.
    /// </summary>
    public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();

    public async Task ExecuteAsync(CancellationToken cToken)
    {
        await _dataSetService.AddRowsAsync(_dataSetId, _rowsData, _dataSetType, cToken);
    }
}
