/*
 * Asks whether a value is unique in one field of one data set; both ids must differ from
 * Guid.Empty.
 */
using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

public class CheckUniqueDataSetValueDto
{
    public required Guid DataSetId { get; set; }
    public required Guid FieldId { get; set; }

    /// <summary>
    /// Значение, существование которого нужно проверить
    /// </summary>
    public object? Value { get; set; }
}

public class CreateCheckUniqueDataSetValueRequestValidator : AbstractValidator<CheckUniqueDataSetValueDto>
{
    public CreateCheckUniqueDataSetValueRequestValidator()
    {
        RuleFor(x => x.DataSetId)
            .NotEmpty();
        RuleFor(x => x.FieldId)
            .NotEmpty();
        // Value is nullable on the DTO, yet NotEmpty rejects null, blank strings and empty
        // collections.
        RuleFor(x => x.Value)
            .NotEmpty();

    }
}
