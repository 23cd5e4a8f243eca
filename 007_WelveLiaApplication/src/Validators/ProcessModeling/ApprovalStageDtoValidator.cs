/*
 * Validates one approval stage with FluentValidation, taking every message from localized resource
 * keys. Name, approvers and success principle are always checked. The percentage rules apply only
 * under the Percentage principle, and the end time and abstain status only when approval time is
 * limited. Each approver is then handed to the injected approver validator, and the
 * IStageValidator interface lets the template validator receive this class.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Application.Validators.ProcessModeling;

public class ApprovalStageDtoValidator : AbstractValidator<ApprovalStageDto>, IStageValidator
{
    public ApprovalStageDtoValidator(
        IStringLocalizer<ApprovalResource> localizer,
        IValidator<ApproverDto> approvalDtoValidator)
    {
        RuleFor(x => x.StageName)
            .NotEmpty()
            .WithMessage(localizer["StageNameNotEmpty"]);

        RuleFor(x => x.Approvers)
            .NotEmpty()
            .WithMessage(localizer["ApproversNotEmpty"]);

        RuleFor(x => x.SuccessPrinciple)
            .IsInEnum()
            .WithMessage(localizer["InvalidSuccessPrinciple"]);

        // The percentage is checked only under Percentage. Both bounds are inclusive, so 0
        // and 100 pass.
        When(x => x.SuccessPrinciple == ApprovalSuccessPrinciple.Percentage, () =>
        {
            RuleFor(x => x.PercentageRequired)
                .NotNull()
                .WithMessage(localizer["PercentageRequiredNotNull"])
                .InclusiveBetween(0, 100)
                .WithMessage(localizer["PercentageRequiredRange"]);
        });

        // When time is not limited, EndDateTime and AbstainVoteStatus are not checked, whatever
        // they hold.
        When(x => x.LimitApprovalTime, () =>
        {
            RuleFor(x => x.EndDateTime)
                .NotNull()
                .WithMessage(localizer["EndDateTimeRequired"])
                .Must(dt => dt > DateTime.UtcNow)
                .WithMessage(localizer["EndDateTimeInFuture"]);

            RuleFor(x => x.AbstainVoteStatus)
                .IsInEnum()
                .WithMessage(localizer["InvalidAbstainVoteStatus"]);
        });

        // Validate each approver
        RuleForEach(x => x.Approvers).SetValidator(approvalDtoValidator);
    }
}
