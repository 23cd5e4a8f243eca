/*
 * Deletes rows of one data set identified by composite primary keys, one dictionary of key values
 * per row, by forwarding the stored list to DeleteCompositePkRowsAsync when executed.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class DeleteCompositePkRowsCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Guid _dataSetId;
        private readonly IDataSetService _dataSetService;
        private readonly List<Dictionary<string, string>> _keysToDelete;

        public DeleteCompositePkRowsCommand(
            IDataSetService dataSetService,
            Guid dataSetId,
            List<Dictionary<string, string>> keysToDelete)
        {
            _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
            _dataSetId = dataSetId;
            // The list reference is stored as given and not copied, so its contents at execution
            // time are what reach the service.
            _keysToDelete = keysToDelete;
        }

        public IEnumerable<Guid> Dependencies => Array.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _dataSetService.DeleteCompositePkRowsAsync(_dataSetId, _keysToDelete, cToken);
        }
    }
}
