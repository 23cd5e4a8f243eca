/*
 * Request, response and view shapes for role management, plus a FluentValidation rule for role
 * create or update requests. The validator requires a non-empty name and asks the role service
 * whether the name already exists, passing the request's Id along with it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Services.Core.AccessRules;

namespace WelveLia.Application.Identity.Roles;

public class CreateOrUpdateRoleRequest
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string[] Permissions { get; set; }
}

public class GeneralPermissionRequest
{
    public string Resource { get; set; }
    public string Action { get; set; }
}

public class CreateOrUpdateRoleRequestValidator : AbstractValidator<CreateOrUpdateRoleRequest>
{
    public CreateOrUpdateRoleRequestValidator(IRoleService roleService, IStringLocalizer<SharedResource> T)
    {
        RuleFor(r => r.Name)
            .NotEmpty()
            .Must((role, name, _) => !roleService.Exists(name, role.Id))
                .WithMessage(T["Similar Role already exists."]);
    }
}

public class RoleViewModel
{
    public string Id { get; set; }
    public string Name { get; set; }

    public string Code { get; set; }

    public string Description { get; set; }

    public List<string> Permissions { get; set; }
}

public record RoleGetDto(
    bool IsDefault,
    string Id,
    string Name,
    string Code,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Description = null
);

public class UpdateRolePermissionsRequest
{
    public string RoleId { get; set; }
    public List<string> Permissions { get; set; }
}
