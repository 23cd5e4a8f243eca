/*
 * Validates an approval template: it needs at least one stage, each stage goes through the
 * injected stage validator, and the end times of limited stages must not go backwards in list
 * order. The stage validator arrives as IStageValidator and is cast to
 * IValidator<ApprovalStageDto> when it is attached, so construction throws if the supplied object
 * is not also that validator.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;

namespace WelveLia.Application.Validators.ProcessModeling;

public class ApprovalTemplateDtoValidator : AbstractValidator<ApprovalTemplateDto>
{
    public ApprovalTemplateDtoValidator(
        IStringLocalizer<ApprovalResource> localizer,
        IStageValidator stageValidator)
    {
        RuleFor(x => x.Stages)
            .NotNull()
            .NotEmpty()
            .WithMessage(localizer["AtLeastOneStageRequired"]);

        RuleForEach(x => x.Stages).SetValidator((IValidator<ApprovalStageDto>)stageValidator);

        RuleFor(x => x.Stages)
            .Must(HaveNonDecreasingEndDateTimes)
            .WithMessage(localizer["EndDateTimesMustBeNonDecreasing"]);
    }

    /// <summary>
    /// Walks the stages in order and keeps the last end time seen on a limited stage; null entries,
    /// unlimited stages and stages without an end time are skipped, not failed. Example: ends of
    /// 10:00, none and 09:00 fail at the third stage, while equal times pass.
    /// </summary>
    private bool HaveNonDecreasingEndDateTimes(IEnumerable<ApprovalStageDto> stages)
    {
        if (stages == null)
        {
            // A null list passes here because the NotNull rule already reports it.
            return true;
        }

        DateTime? previousEndDateTime = null;
        foreach (var stage in stages)
        {
            if (stage != null && stage.LimitApprovalTime)
            {
                if (stage.EndDateTime.HasValue)
                {
                    var currentEndDateTime = stage.EndDateTime.Value;
                    if (previousEndDateTime.HasValue && currentEndDateTime < previousEndDateTime.Value)
                    {
                        return false;
                    }
                    previousEndDateTime = currentEndDateTime;
                }
            }
        }

        return true;
    }
}
