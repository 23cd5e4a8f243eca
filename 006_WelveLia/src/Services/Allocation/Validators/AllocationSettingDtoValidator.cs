/*
 * Validates allocation settings with FluentValidation: the minimum process level must be at least
 * 1, the input format must be a defined enum value, and the coefficient must not be negative.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation.Validators;

public class AllocationSettingDtoValidator : AbstractValidator<AllocationSettingsDto>
{
    public AllocationSettingDtoValidator(PSDatabaseContext dbContext, IStringLocalizer<SharedResource> localizer)
    {
        RuleFor(p => p.MinProcessLevelNumber)
            .GreaterThanOrEqualTo(1)
            .WithMessage(localizer["AllocationSetting_InvalidMinProcessLevel"]);

        // No custom message is set here, so FluentValidation's default enum message is used.
        RuleFor(p => p.InputFormat)
            .IsInEnum();

        RuleFor(p => p.Coefficient)
            .GreaterThanOrEqualTo(0)
            .WithMessage(localizer["AllocationSetting_InvalidCoefficient"]);
    }
}
