/*
 * Holds a data set id and type and, when executed, asks IDataSetService to delete every row of
 * that data set, passing the cancellation token through.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class DeleteAllRowsCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Guid _dataSetId;
        private readonly IDataSetService _dataSetService;
        private readonly DataSetType _dataSetType;

        public DeleteAllRowsCommand(
            IDataSetService dataSetService,
            Guid dataSetId,
            DataSetType dataSetType)
        {
            // Only the service is null-checked; the id and type are value types stored as given.
            _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
            _dataSetId = dataSetId;
            _dataSetType = dataSetType;
        }

        /// <summary>
        /// Always empty, so no prerequisite commands are declared.
        /// </summary>
        public IEnumerable<Guid> Dependencies => Array.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _dataSetService.DeleteAllRowsAsync(_dataSetId, _dataSetType, cToken);
        }
    }
}
