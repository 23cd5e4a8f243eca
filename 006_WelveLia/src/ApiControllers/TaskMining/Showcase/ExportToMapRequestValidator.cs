/*
 * Validates an export-to-map request with FluentValidation: the name must be 3 to 100 characters,
 * the level within the LevelSettings bounds, and the edge threshold percent from 0 to 99
 * inclusive.
 */
using FluentValidation;
using WelveLia.Shared.Constants;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

public sealed class ExportToMapRequestValidator : AbstractValidator<OperationsAnalysisProcessController.ExportToMapRequest>
{
    public ExportToMapRequestValidator()
    {
        RuleFor(request => request.Name).NotEmpty().MinimumLength(3).MaximumLength(100);
        RuleFor(request => request.Level).InclusiveBetween(LevelSettings.MinLevel, LevelSettings.MaxLevel);
        RuleFor(request => request.EdgeThresholdPercent).InclusiveBetween(0d, 99d);
    }
}
