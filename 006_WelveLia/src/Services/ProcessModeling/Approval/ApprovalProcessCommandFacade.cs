/*
 * Gates a request to update an approval process's status on the approval-enabled setting. When
 * approval is enabled, it only checks that a run approval process exists, is in Draft, and that
 * the user created it or has Editor access on the map; otherwise it throws. When approval is
 * disabled, it advances the process directly through MoveToNextStateAsync.
 */
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Approval;

public class ApprovalProcessCommandFacade : IApprovalProcessCommandFacade
{
    private readonly IApprovalProcessService _approvalProcessService;
    private readonly ISettingsService _settingsService;
    private readonly IAccessEvaluationService _accessEvaluationService;

    public ApprovalProcessCommandFacade(
        ISettingsService settingsService,
        IApprovalProcessService approvalProcessService,
        IAccessEvaluationService accessEvaluationService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _approvalProcessService = approvalProcessService ?? throw new ArgumentNullException(nameof(approvalProcessService));
        _accessEvaluationService = accessEvaluationService;
    }

    /// <inheritdoc />
    public async Task UpdateApprovalProcessStatusAsync(Guid processId, UserDto user, CancellationToken cancellationToken)
    {
        var isApproveEnabled = await _settingsService.IsApprovalEnabled(cancellationToken);

        if (isApproveEnabled)
        {
            var approvalProcess = await _approvalProcessService.GetRunApprovalProcessAsync(processId, cancellationToken)
                                  ?? throw new InvalidOperationException($"Approval process with ID {processId} was not found.");

            // Either creatorship or Editor access is enough. A Draft process fails the check only
            // when the user is neither, and a process outside Draft is rejected even for its
            // creator.
            var isCreator = approvalProcess.CreatedBy == user.Id;
            var hasRightEdit = await _accessEvaluationService.IsResourceAccessible(user, AccessRuleResourceType.Map, AccessRole.Editor, processId.ToString(), cancellationToken);

            if (approvalProcess.CurrentState != ApprovalState.Draft
                || (!isCreator && !hasRightEdit))
            {
                throw new InvalidOperationException("The user is not authorized to update the approval process status.");
            }
        }
        else
        {
            // The request passes default(ApprovalState), an empty string, and default values for
            // the last two arguments, with the user's id as the actor.
            await _approvalProcessService.MoveToNextStateAsync(new StateTransitionRequest(
                processId,
                default(ApprovalState),
                user.Id,
                "", default, default), cancellationToken);
        }
    }
}
