/*
 * Validates one field update: FieldId must be non-empty, and Name and DataType are checked only
 * when supplied, with Name capped at 50 characters.
 */
using FluentValidation;
using WelveLia.Shared.Constants.BaseTypes;

namespace WelveLia.Application.DTOs.DataSets
{
    public class UpdateDataSetFieldDtoValidator : AbstractValidator<UpdateDataSetFieldDto>
    {
        public UpdateDataSetFieldDtoValidator()
        {
            RuleFor(x => x.FieldId).NotEmpty().WithMessage("FieldId не может быть пустым.");
            
            RuleFor(x => x.Name)
                .MaximumLength(50)
                .WithMessage("Имя поля не должно превышать 50 символов.")
                .When(x => !string.IsNullOrEmpty(x.Name));
            
            // DataType must match the shared pattern from SimpleDataSetDataTypes; a null or empty
            // value skips this check entirely.
            RuleFor(x => x.DataType)
                .Matches(SimpleDataSetDataTypes.DataTypeRegExPattern)
                .WithMessage("Неверный формат типа данных.")
                .When(x => !string.IsNullOrEmpty(x.DataType));
        }
    }
}
