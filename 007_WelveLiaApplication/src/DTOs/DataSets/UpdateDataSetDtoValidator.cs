/*
 * Validates a data set update: DataSetId must be non-empty, each field to add or update goes
 * through its own validator, and each id in FieldsToRemove must be non-empty.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets
{
    public class UpdateDataSetDtoValidator : AbstractValidator<DataSetUpdateModelDto>
    {
        public UpdateDataSetDtoValidator()
        {
            RuleFor(x => x.DataSetId).NotEmpty().WithMessage("DataSetId не может быть пустым.");

            // Null Name or Description skips the length checks; an empty string passes too, since
            // only lengths above 100 and 1000 fail.
            RuleFor(x => x.Name)
                .MaximumLength(100)
                .WithMessage("Имя не должно превышать 100 символов.")
                .When(x => x.Name != null);

            RuleFor(x => x.Description)
                .MaximumLength(1000)
                .WithMessage("Описание не должно превышать 1000 символов.")
                .When(x => x.Description != null);

            RuleForEach(x => x.FieldsToAdd).SetValidator(new DataSetFieldDtoValidator());

            RuleForEach(x => x.FieldsToUpdate).SetValidator(new UpdateDataSetFieldDtoValidator());

            RuleForEach(x => x.FieldsToRemove).NotEmpty().WithMessage("FieldId для удаления не может быть пустым.");
        }
    }
}
