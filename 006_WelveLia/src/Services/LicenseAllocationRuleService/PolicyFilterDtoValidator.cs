/*
 * Validates a PolicyFilter: Type and Operator must be defined enum values, Group and Role filters
 * allow only Equals or NotEquals, and each operator requires its own value property to be
 * non-empty, reported with a localized message.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Services.LicenseAllocationRuleService;

public class PolicyFilterDtoValidator : AbstractValidator<PolicyFilter>
{
    public PolicyFilterDtoValidator(IStringLocalizer<SharedResource> localizer)
    {
        RuleFor(p => p.Type).IsInEnum();
        RuleFor(p => p.Operator).IsInEnum();

        // For example, Type Group with StartsWith fails this rule and is still checked for a
        // non-empty StartsWith value below.
        When(p => p.Type is PolicyFilterType.Group or PolicyFilterType.Role, () =>
        {
            // No WithMessage here, so the failure uses FluentValidation's default text.
            RuleFor(p => p.Operator)
                .Must(o => o is PolicyFilterOperator.Equals or PolicyFilterOperator.NotEquals);
        });

        // At most one of these operator blocks runs per filter, so value properties for other
        // operators are never checked; an undefined Operator triggers none of them.
        When(p => p.Operator == PolicyFilterOperator.Contains, () =>
        {
            RuleFor(p => p.Contains).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.NotContains, () =>
        {
            RuleFor(p => p.NotContains).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.Equals, () =>
        {
            RuleFor(p => p.Equal).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.NotEquals, () =>
        {
            RuleFor(p => p.NotEqual).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.StartsWith, () =>
        {
            RuleFor(p => p.StartsWith).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.NotStartsWith, () =>
        {
            RuleFor(p => p.NotStartsWith).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        When(p => p.Operator == PolicyFilterOperator.EndsWith, () =>
        {
            RuleFor(p => p.EndsWith).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });

        // NotEmpty rejects null and default values, including empty or whitespace strings.
        When(p => p.Operator == PolicyFilterOperator.NotEndsWith, () =>
        {
            RuleFor(p => p.NotEndsWith).NotEmpty().WithMessage(localizer["InvalidPolicyFilterValue"]);
        });
    }
}
