/*
 * Accepts a null identifier or a string that parses to a positive int.
 */
using FluentValidation;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for UpdateMapIdentifierRequest.
/// </summary>
public sealed class UpdateMapIdentifierRequestValidator : AbstractValidator<MapController.UpdateMapIdentifierRequest>
{
    public UpdateMapIdentifierRequestValidator()
    {
        // Example: "7" passes, while "0", "", "abc" and values beyond the int range fail.
        RuleFor(x => x.Identifier)
            .Must(x => x == null || int.TryParse(x, out var num) && num > 0)
            .WithMessage("Identifier must be a positive integer or null.");
    }
}
