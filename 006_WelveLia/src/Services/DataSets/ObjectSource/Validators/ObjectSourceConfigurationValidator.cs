using FluentValidation;

using Microsoft.Extensions.Localization;

using WelveLia.Application.DTOs.DataSets.ObjectSource;

namespace WelveLia.Services.DataSets.ObjectSource.Validators
{
    /// <summary>
    /// Validates an object source save request against the selected specification entity type.
    /// </summary>
    public class ObjectSourceConfigurationValidator : AbstractValidator<ObjectSourceValidationContext>
    {
        /// <summary>
        /// Message texts are resolved once, when the validator is built. Both mapping rules at the
        /// end apply to every source, system-managed or not, and a null mapping list passes both.
        /// </summary>
        public ObjectSourceConfigurationValidator(IStringLocalizer<SharedResource> localizer)
        {
            // Validates that iteration DTO for a system-managed source contains no notation pairs
            RuleFor(context => context.Configuration.NotationElements)
                .Empty()
                .WithMessage(localizer["ObjectSourceSystemPairsNotEditable"])
                .When(context => context.IsSystemManaged);

            // Together with the rule above, a system-managed request passes only when it is
            // enabled and carries no pairs.
            RuleFor(context => context.Configuration.IsEnabled)
                .Equal(true)
                .WithMessage(localizer["ObjectSourceSystemCannotBeDisabled"])
                .When(context => context.IsSystemManaged);

            // Only the non-empty check depends on IsEnabled, so duplicate and availability checks
            // also run on disabled sources. Pairs that are not new pass even if no longer
            // available. Pairs with NotationIds 5, 5 give 1 distinct of 2 and fail.
            When(context => !context.IsSystemManaged, () =>
            {
                // Validates that iteration DTO contains a list of property pairs
                RuleFor(context => context.Configuration.NotationElements)
                    .NotEmpty()
                    .WithMessage(localizer["ObjectSourceRequiresAtLeastOnePair"])
                    .When(context => context.Configuration.IsEnabled);

                // Validates that iteration DTO contains unique notation (no duplicates for same notation key)
                RuleFor(context => context.Configuration.NotationElements)
                    .Must(pairs => pairs == null
                        || pairs.Select(pair => pair.NotationId).Distinct().Count() == pairs.Count)
                    .WithMessage(localizer["ObjectSourceDuplicateNotation"]);

                // Validates that iteration DTO contains notation that is available only
                // (when specification does not contains an entity of selected configuration)
                RuleForEach(context => context.Configuration.NotationElements)
                    .Must((context, pair) => !context.IsNewPair(pair) || context.IsAvailable(pair))
                    .WithMessage(localizer["ObjectSourceNotationElementNotAvailable"]);
            });

            // Validates that each property mapping is bound to a data set column
            RuleFor(context => context.Configuration.PropertyMappings)
                .Must(mappings => mappings?.All(x => x.DataSetFieldId != null) ?? true)
                .WithMessage(localizer["ObjectSourcePropertyColumnRequired"]);

            // Validates that iteration DTO contains unique mapping for entity binding
            RuleFor(context => context.Configuration.PropertyMappings)
                .Must(mappings => mappings == null
                    || mappings.Select(mapping => mapping.PropertyTemplateId).Distinct().Count() == mappings.Count)
                .WithMessage(localizer["ObjectSourceDuplicatePropertyMapping"]);
        }
    }
}
