/*
 * Requires at least one map id and checks every listed id on its own, reporting failures per item.
 */
using FluentValidation;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for GetMapTitlesRequest.
/// </summary>
public sealed class GetMapTitlesRequestValidator : AbstractValidator<MapController.GetMapTitlesRequest>
{
    public GetMapTitlesRequestValidator()
    {
        RuleFor(x => x.MapIds)
            .NotEmpty()
            .WithMessage("MapIds list cannot be empty.");

        // Errors are reported against indexed names such as MapIds[0].
        RuleForEach(x => x.MapIds)
            .NotEmpty()
            .WithMessage("MapId cannot be empty.");
    }
}
