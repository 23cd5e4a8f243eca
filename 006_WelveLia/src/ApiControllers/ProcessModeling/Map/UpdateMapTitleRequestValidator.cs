/*
 * Applies the same title limits as map creation to a renamed map.
 */
using FluentValidation;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for UpdateMapTitleRequest.
/// </summary>
public sealed class UpdateMapTitleRequestValidator : AbstractValidator<MapController.UpdateMapTitleRequest>
{
    public UpdateMapTitleRequestValidator()
    {
        // A whitespace-only title fails NotEmpty; "ab" fails and "abc" passes.
        RuleFor(x => x.Title)
            .NotEmpty()
            .MinimumLength(3)
            .MaximumLength(2000);
    }
}
