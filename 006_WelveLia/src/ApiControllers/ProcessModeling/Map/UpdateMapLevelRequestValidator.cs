/*
 * Keeps a changed map level within the same shared bounds used when a map is created.
 */
using FluentValidation;
using WelveLia.Shared.Constants;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
///     Validator for UpdateMapLevelRequest.
/// </summary>
public sealed class UpdateMapLevelRequestValidator : AbstractValidator<MapController.UpdateMapLevelRequest>
{
    public UpdateMapLevelRequestValidator()
    {
        // Both bounds themselves are accepted.
        RuleFor(request => request.Level)
            .InclusiveBetween(LevelSettings.MinLevel, LevelSettings.MaxLevel);
    }
}
