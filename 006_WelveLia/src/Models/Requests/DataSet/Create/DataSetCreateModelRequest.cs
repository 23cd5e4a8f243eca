/*
 * Dataset creation payload whose field list is required and non-empty. The validator first runs
 * the per-field rules on each element. It then checks the whole list: counts of composite-key
 * flags, main-field flags and primary-key flags. Each list-wide check is skipped when Fields is
 * null, so a null list does not throw inside the count lambdas and is reported only through the
 * attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FluentValidation;

namespace WelveLia.Models.Requests.DataSet.Create;

public class DataSetCreateModelRequest : DataSetModelRequest
{
    [Required(ErrorMessage = "Список полей обязателен.")]
    [MinLength(1, ErrorMessage = "Необходимо определить хотя бы одно поле.")]
    public IReadOnlyCollection<DataSetFieldCreateModelRequest> Fields { get; set; }
}

public class CreateDataSetCreateModelRequestValidator : AbstractValidator<DataSetCreateModelRequest>
{
    public CreateDataSetCreateModelRequestValidator()
    {
        RuleForEach(x => x.Fields)
            .SetValidator(new CreateDataSetFieldCreateModelRequestValidator());

        // A single flagged field fails; zero flags pass, and so do two or more. For example, flags
        // on fields A and B give a count of 2 and succeed.
        RuleFor(x => x.Fields)
            .Must(fields => fields.Count(f => f.IsPartOfCompositeForeignKey) == 0 || fields.Count(f => f.IsPartOfCompositeForeignKey) > 1)
            .WithMessage("A composite key must consist of more than two fields.").When(x => x.Fields != null);

        RuleFor(x => x.Fields).Must(fields => fields.Count(f => f.IsPartOfCompositePrimaryKey) == 0 || fields.Count(f => f.IsPartOfCompositePrimaryKey) > 1)
            .WithMessage("A composite key must consist of more than two fields.").When(x => x.Fields != null);

        // For a regular table, exactly one field must be main, so zero or two main fields fail.
        // Additional tables skip this rule and fall to the next one, which allows zero or one.
        RuleFor(x => x).Must(model => model.IsAdditionalTable || model.Fields.Count(f => f.IsMain) == 1)
            .WithMessage("Only one field can be assigned as the main field, unless the table is an additional table.").When(x => x.Fields != null);

        RuleFor(x => x).Must(model => !model.IsAdditionalTable ||
                                     model.Fields.Count(f => f.IsMain) <= 1)
                     .WithMessage("When the table is an additional table, no more than one field can be marked as main.").When(x => x.Fields != null);

        // For example, two primary-key fields pass only when both also carry the composite-primary
        // flag; a single key field passes either way.
        RuleFor(x => x.Fields)
            .Must(fields =>
            {
                var primaryKeyFields = fields.Where(f => f.IsPrimaryKey).ToList();
                return primaryKeyFields.Count <= 1 || primaryKeyFields.All(f => f.IsPartOfCompositePrimaryKey);
            })
            .WithMessage("If more than one field is marked as a primary key, all must be part of a composite primary key.").When(x => x.Fields != null);
    }
}
