/*
 * Rejects license allocation rule input that has a missing name or one over 255 characters, a
 * description over 1000 characters, or no user filters, and reports each failure with a localized
 * message.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.ViewModels.License;

namespace WelveLia.Services.LicenseAllocationRuleService;

public class LicenseAllocationRuleDtoValidator : AbstractValidator<LicenseAllocationRuleDto>
{
    public LicenseAllocationRuleDtoValidator(IStringLocalizer<SharedResource> localizer, PolicyFilterDtoValidator policyFilterDtoValidator)
    {
        RuleFor(x =>x.Name).NotEmpty().WithMessage(localizer["NameCannotBeEmpty"]).MaximumLength(255).WithMessage(localizer["NameTooLong"]);
        RuleFor(x => x.Description).MaximumLength(1000).WithMessage(localizer["DescriptionTooLong"]);
        
        RuleFor(x => x.UserFilters).NotEmpty().WithMessage(localizer["UserFiltersCannotBeEmpty"]);
        // Each filter in the list also goes through the injected filter validator, so one bad
        // filter fails the whole rule.
        RuleForEach(x => x.UserFilters).SetValidator(policyFilterDtoValidator);
    }

}
