/*
 * Wraps another approval start service and forwards each request to it, but first requires the
 * edit permission when the request carries an edited template.
 */
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.ProcessModeling.Approval;

public class ApprovalStartWithTemplateEditGuardService : IApprovalStartService
{
  private readonly IApprovalStartService _inner;
  private readonly IAccessEvaluationService _accessEvaluationService;

  public ApprovalStartWithTemplateEditGuardService(
      IApprovalStartService inner,
      IAccessEvaluationService accessEvaluationService)
  {
    _inner = inner;
    _accessEvaluationService = accessEvaluationService;
  }

  public async Task StartApprovalAsync(StartApprovalRequestDto request, UserDto user, CancellationToken cancellationToken)
  {
    // The check runs before delegation, so when it throws, the inner service never starts the
    // approval.
    if (request.EditedTemplate is not null)
    {
      await EnsurePermissionAsync(user, cancellationToken);
    }

    await _inner.StartApprovalAsync(request, user, cancellationToken);
  }

  private async Task EnsurePermissionAsync(UserDto user, CancellationToken cancellationToken)
  {
    // The key comes from the approval module's edit-action permission constant, and a false result
    // from the access evaluation is turned into an AccessValidationException rather than returned.
    var permissionKey = PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey);
    var hasAccess = await _accessEvaluationService.IsAllowedAction(user, permissionKey, cancellationToken);
    if (!hasAccess)
    {
      throw new AccessValidationException();
    }
  }
}
