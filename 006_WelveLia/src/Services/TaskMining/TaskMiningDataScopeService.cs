/*
 * Resolves which departments a user may read Task Mining data for. It asks the access evaluation
 * service for the department resource IDs tied to the user's Reader role and returns that set
 * unchanged.
 */
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.TaskMining;

public class TaskMiningDataScopeService(IAccessEvaluationService accessEvaluationService) : ITaskMiningDataScopeService
{
    private readonly IAccessEvaluationService _accessEvaluationService = accessEvaluationService;

    public async Task<IReadOnlySet<string>?> GetAllowedDepartmentsAsync(UserDto user, CancellationToken cancellationToken) =>
        await _accessEvaluationService.GetAccessibleResourceIdsAsync(
            user,
            AccessRuleResourceType.Departments,
            AccessRole.Reader,
            cancellationToken);
}
