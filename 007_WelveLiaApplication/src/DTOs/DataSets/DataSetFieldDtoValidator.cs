/*
 * Validates a data-set field definition with FluentValidation. It checks name and data-type
 * format, forbids defaults on primary keys, and ties composite foreign-key membership to the
 * foreign-key flag.
 */
using FluentValidation;
using WelveLia.Shared.Constants.BaseTypes;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetFieldDtoValidator : AbstractValidator<DataSetFieldDto>
{
    public DataSetFieldDtoValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Имя поля не может быть пустым.")
            .MaximumLength(100)
            .WithMessage("Имя поля не должно превышать 100 символов.");

        RuleFor(x => x.DataType)
            .NotEmpty()
            .WithMessage("Тип данных поля обязателен.")
            .Matches(SimpleDataSetDataTypes.DataTypeRegExPattern)
            .WithMessage("Неверный формат типа данных.");

        // A non-key field passes whatever its default is; a key field passes only when the default
        // is null, so an empty string still fails.
        RuleFor(x => x.IsPrimaryKey).Must((dto, isPrimaryKey) => !isPrimaryKey || dto.DefaultValue == null)
            .WithMessage("Primary key поля не могут иметь значения по умолчанию.");

        // Если поле является частью FK — оно должно быть FK
        RuleFor(x => x).Must(dto => !dto.IsPartOfCompositeForeignKey || dto.IsForeignKey)
            .WithMessage("Если поле является частью составного внешнего ключа, оно также должно быть внешним ключом.");
    }
}
