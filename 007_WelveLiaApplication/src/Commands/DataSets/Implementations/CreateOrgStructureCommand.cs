/*
 * Captures the arguments for creating an org structure and, when executed, forwards them to
 * IOrgStructureService.CreateOrgStructureAsync with the cancellation token. No input is validated
 * here beyond the null check on the service.
 */
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Commands.DataSets.Implementations
{
    public class CreateOrgStructureCommand : ICommand
    {
        public Guid Id { get; } = Guid.NewGuid();
        private readonly Guid _orgStructureId;
        private readonly OrgStructureTemplate _template;
        private readonly bool _isBusinessRolesEnabled;
        private readonly IOrgStructureService _structureService;

        public CreateOrgStructureCommand(
            IOrgStructureService structureService,
            Guid orgStructureId,
            OrgStructureTemplate template,
            bool isBusinessRolesEnabled = false)
        {
            _structureService = structureService ?? throw new ArgumentNullException(nameof(structureService));
            _orgStructureId = orgStructureId;
            _template = template;
            // Defaults to false, matching the factory's default.
            _isBusinessRolesEnabled = isBusinessRolesEnabled;
        }

        /// <summary>
        /// Always empty, so this command declares no prerequisite commands.
        /// </summary>
        public IEnumerable<Guid> Dependencies => Enumerable.Empty<Guid>();

        public async Task ExecuteAsync(CancellationToken cToken)
        {
            await _structureService.CreateOrgStructureAsync(_orgStructureId, _template, _isBusinessRolesEnabled, cToken);
        }
    }
}
