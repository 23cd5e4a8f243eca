/*
 * Accepts an absent additional cost and otherwise requires it to be zero or more.
 */
using FluentValidation;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for UpdateMapAdditionalCostRequest.
/// </summary>
public sealed class UpdateMapAdditionalCostRequestValidator : AbstractValidator<MapController.UpdateMapAdditionalCostRequest>
{
    public UpdateMapAdditionalCostRequestValidator()
    {
        // Example: null and 0 pass, while -1 fails.
        RuleFor(x => x.AdditionalCost)
            .GreaterThanOrEqualTo(0)
            .When(x => x.AdditionalCost.HasValue);
    }
}
