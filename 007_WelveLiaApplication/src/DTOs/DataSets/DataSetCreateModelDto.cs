/*
 * Defines the payload for creating a data set and its validator. The validator checks the name,
 * runs DataSetFieldDtoValidator on each field, and limits how composite-key and main flags are
 * spread across the fields.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public record DataSetCreateModelDto(
    Guid Id,
    string Name,
    string? Description,
    int? DisplayOrder,
    bool IsAdditionalTable,
    bool IsTemplateTable,
    List<DataSetFieldDto> Fields,
    List<int> TagIds,
    bool IsBusinessRoleRelatedTable = false);

public class DataSetCreateModelDtoValidator : AbstractValidator<DataSetCreateModelDto>
{
    public DataSetCreateModelDtoValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("The dataset name is required.")
            .MaximumLength(100).WithMessage("The dataset name must not exceed 100 characters.");

        RuleForEach(x => x.Fields)
            .SetValidator(new DataSetFieldDtoValidator());

        // Passes when zero or at least two fields are composite-key parts. For example, counts 0,
        // 2 and 3 pass, while a count of 1 fails.
        RuleFor(x => x.Fields)
            .Must(fields => fields.Count(f => f.IsPartOfCompositeForeignKey) > 1
                            || fields.Count(f => f.IsPartOfCompositeForeignKey) == 0)
            .WithMessage("A composite key must consist of more than two fields.");

        // For a regular table exactly one field must be main, so zero or two main fields fail.
        RuleFor(x => x)
    .Must(model =>
        model.IsAdditionalTable ||
        model.Fields.Count(f => f.IsMain) == 1)
    .WithMessage("Only one field can be assigned as the main field, unless the table is an additional table.");

        // For an additional table, zero or one main field is allowed; for a regular table this
        // rule always passes.
        RuleFor(x => x)
            .Must(model => !model.IsAdditionalTable ||
                           !(model.Fields.Count(f => f.IsMain) > 1))
            .WithMessage("When the table is an additional table, no more than one field can be marked as main.");
    }
}
