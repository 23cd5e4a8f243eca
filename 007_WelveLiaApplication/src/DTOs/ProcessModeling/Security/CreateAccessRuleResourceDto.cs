/*
 * Defines the input for attaching a resource to an access rule, and its FluentValidation
 * validator. JsonStringEnumConverter reads and writes both enums as names.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record CreateAccessRuleResourceDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    AccessRuleResourceType Type,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    AccessRole Role,
    string ResourceId
    );

public class CreateSecurityRuleResourceDtoValidator : AbstractValidator<CreateAccessRuleResourceDto>
{
    public CreateSecurityRuleResourceDtoValidator()
    {
        RuleFor(x => x.Type)
            .IsInEnum();

        RuleFor(x => x.ResourceId)
            .NotEmpty();
        
        // For an enum, NotEmpty rejects the default value, so a zero Role fails here even if it is
        // defined. Type is only checked by IsInEnum, so zero passes for Type.
        RuleFor(x => x.Role)
            .NotEmpty()
            .IsInEnum();
    }
}
