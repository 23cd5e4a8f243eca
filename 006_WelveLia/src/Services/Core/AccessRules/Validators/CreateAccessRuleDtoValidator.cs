/*
 * Validates an access rule request: name and description lengths, at least one user filter, at
 * least one permission key or resource, and a role that each resource's type allows.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.Core.AccessRules.Validators;

public class CreateAccessRuleDtoValidator : AbstractValidator<AccessRuleDto>
{
    public CreateAccessRuleDtoValidator(IStringLocalizer<SharedResource> localizer)
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(255);
        RuleFor(x => x.Description).MaximumLength(1000);

        RuleFor(x => x.UserFilters)
            .NotEmpty();

        // This is checked on the whole object because either list alone is enough.
        RuleFor(x => x)
            .Must(request => (request.PermissionKeys is { Count: > 0 }) ||
                             (request.Resources is { Count: > 0 }))
            .WithMessage(localizer["AccessRulePermissionsOrResourcesRequired"]);

        // Each entry's role is checked against that entry's own type.
        RuleForEach(x => x.Resources)
            .Must(resource => AccessRoleConstants.IsAllowedRole(resource.Role, resource.Type))
            .WithMessage(localizer["InvalidAccessRuleResourceRole"]);
    }
}
