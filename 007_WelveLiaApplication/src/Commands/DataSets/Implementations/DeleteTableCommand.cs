/*
 * Deletes a whole data set by id and type through IDataSetService.DeleteDataSetAsync when
 * executed, passing the cancellation token through.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class DeleteTableCommand : ICommand
    {
        /// <summary>
        /// A new Guid per instance, unrelated to the id of the data set being deleted.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Guid _dataSetId;
        private readonly IDataSetService _dataSetService;
        private readonly DataSetType _dataSetType;

        public DeleteTableCommand(
            IDataSetService dataSetService,
            Guid dataSetId,
            DataSetType dataSetType)
        {
            _dataSetService = dataSetService ?? throw new ArgumentNullException(nameof(dataSetService));
            _dataSetId = dataSetId;
            _dataSetType = dataSetType;
        }

        /// <summary>
        /// Always empty, so no other command is declared as a prerequisite.
        /// </summary>
        public IEnumerable<Guid> Dependencies => Array.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _dataSetService.DeleteDataSetAsync(_dataSetId, _dataSetType, cToken);
        }
    }
}
