/*
 * Adds primary-key flags to a dataset field. Validation combines the base field rules with two
 * implications: membership in a composite key requires the primary-key flag, and that flag in turn
 * requires IsRequired.
 */
using FluentValidation;

namespace WelveLia.Models.Requests.DataSet.Create;

public class DataSetFieldCreateModelRequest : DataSetFieldModelRequest
{
    public bool IsPrimaryKey { get; set; }
    public bool IsPartOfCompositePrimaryKey { get; set; }
}

public class CreateDataSetFieldCreateModelRequestValidator: AbstractValidator<DataSetFieldCreateModelRequest>
{
    public CreateDataSetFieldCreateModelRequestValidator()
    {
        Include(new CreateDataSetFieldModelRequestValidator());

        RuleFor(x => x.IsRequired).Equal(true).When(x => x.IsPrimaryKey).WithMessage("If the field is a primary key, it must be required to fill.");

        RuleFor(x => x.IsPrimaryKey).Equal(true).When(x => x.IsPartOfCompositePrimaryKey).WithMessage("If the field is a part of composite primary key, IsPrimaryKey must be true.");
    }
}
