/*
 * Wraps a call to IOrgStructureService.DeleteOrgStructureAsync; the command carries no target id,
 * so the service alone decides what is removed.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.OrgStructure;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class DeleteOrgStructCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly IOrgStructureService _structureService;

        public DeleteOrgStructCommand(IOrgStructureService structureService)
        {
            _structureService = structureService ?? throw new ArgumentNullException(nameof(structureService));
        }

        /// <summary>
        /// No prerequisite commands are declared.
        /// </summary>
        public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _structureService.DeleteOrgStructureAsync(cToken);
        }
    }
}
