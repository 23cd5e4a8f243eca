/*
 * Describes an access query on one resource by type, ID and a MinRole, with the enums bound as
 * names. The validator needs a non-blank Id and defined enum values.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

/// <param name="Id">ID ресурса для проверки (для Process — ProcessIdentifier)</param>
public record ResourceCheckAccessDto([property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRuleResourceType Type, string Id,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRole MinRole);


public class ResourceCheckAccessDtoValidator : AbstractValidator<ResourceCheckAccessDto>
{
    public ResourceCheckAccessDtoValidator()
    {
        // NotEmpty on a string fails for null, empty and whitespace-only Ids.
        RuleFor(x => x.Id).NotEmpty();
        RuleFor(x => x.Type).IsInEnum();
        // Only IsInEnum applies here, so a defined zero MinRole passes, unlike Role in the
        // create-resource validator.
        RuleFor(x => x.MinRole).IsInEnum();
    }
}
