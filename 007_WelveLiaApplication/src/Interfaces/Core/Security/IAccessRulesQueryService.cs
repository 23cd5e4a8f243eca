/*
 * Declares read operations on access rules: the rule structure view, a list of rule summaries, and
 * a single rule by id.
 */
using WelveLia.Application.DTOs.ProcessModeling.Security;

namespace WelveLia.Application.Interfaces.Core.Security;

public interface IAccessRulesQueryService
{
    Task<AccessRuleStructureViewModel> GetStructure(
        CancellationToken cancellationToken);

    Task<List<AccessRulesInfoDto>> GetList(
        CancellationToken cancellationToken);

    Task<AccessRuleDto> GetById(
        Guid id,
        CancellationToken cancellationToken);
}
