/*
 * Checks a map creation request field by field; the notation decides whether a variant is required
 * and which variants pass, and a parent id may be absent but not Guid.Empty.
 */
using FluentValidation;
using Constants = WelveLia.Shared.Constants;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for CreateMapRequest.
/// </summary>
public sealed class CreateMapRequestValidator : AbstractValidator<MapController.CreateMapRequest>
{
    public CreateMapRequestValidator()
    {
        RuleFor(x => x.Title)
            .NotEmpty()
            .MinimumLength(3)
            .MaximumLength(2000);

        // Input is lowercased before the lookup, so a null notation reaches Contains as null.
        RuleFor(x => x.Notation)
            .NotEmpty()
            .Must(v => Constants.Notations.GetAll().Contains(v?.ToLower()))
            .WithMessage("Invalid notation.");

        RuleFor(x => x.Level)
            .InclusiveBetween(Constants.LevelSettings.MinLevel, Constants.LevelSettings.MaxLevel);

        // A null notation is passed on as an empty string, both here and to IsValid below.
        RuleFor(x => x.NotationVariant)
            .NotNull()
            .When(x => Constants.NotationVariants.RequiresVariant(x.Notation?.ToLower() ?? ""))
            .WithMessage("Notation variant is required for C4 notation.");

        RuleFor(x => x.NotationVariant)
            .Must((req, variant) => Constants.NotationVariants.IsValid(req.Notation?.ToLower() ?? "", variant))
            .WithMessage("Invalid notation variant.");

        RuleFor(x => x.ParentMapId)
            .NotEqual(Guid.Empty)
            .When(x => x.ParentMapId.HasValue)
            .WithMessage("ParentMapId must be a valid non-empty GUID.");
    }
}
