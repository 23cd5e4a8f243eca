/*
 * Removes specific rows of one data set by record id strings, forwarding the id list and data set
 * type to DeleteRowsAsync when executed.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class DeleteRowsCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Guid _dataSetId;
        private readonly IDataSetService _dataSetService;
        private readonly List<string> _recordIds;
        private readonly DataSetType _dataSetType;

        public DeleteRowsCommand(
            IDataSetService dataSetService,
            Guid dataSetId,
            List<string> recordIds,
            DataSetType dataSetType)
        {
            _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
            _dataSetId = dataSetId;
            // A null id list fails here at construction rather than during execution; an empty
            // list is accepted and passed on to the service.
            _recordIds = recordIds ?? throw new ArgumentNullException(nameof(recordIds));
            _dataSetType = dataSetType;
        }

        public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _dataSetService.DeleteRowsAsync(_dataSetId, _recordIds, _dataSetType, cToken);
        }
    }
}
